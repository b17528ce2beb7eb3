/*
 * Reads, writes and deletes the adapter's JSON configuration file, which lives beside the
 * executable. LoadConfiguration deserializes with JavaScriptSerializer and then adjusts the object
 * in memory. It splits a BaseUrl into AdapterHost and AdapterPort, folds NotificationServerBaseUrl
 * into AdapterHttpPort, and fills a missing listen port or database path. SaveConfiguration
 * serializes the object and indents it with FormatJson. Values changed during loading reach the
 * file only when the caller saves.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace InMorph.Configuration
{
    /// <summary>
    /// Менеджер конфигурации InMorph
    /// </summary>
    public static class InMorphConfigurationManager
    {
        private static readonly string ConfigFileName = "adapter_config.json";
        /// <summary>
        /// One serializer instance is shared by every call.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Получить полный путь к файлу конфигурации
        /// </summary>
        public static string GetConfigFilePath()
        {
            // Используем путь относительно exe файла
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            // Resolves against the application base directory, so the file is found whatever the
            // process working directory is.
            return Path.Combine(basePath, ConfigFileName);
        }

        /// <summary>
        /// Проверить существование файла конфигурации
        /// </summary>
        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
        /// Загрузить конфигурацию из JSON-файла.
        /// Возвращает null, если файл не существует (первый запуск).
        /// </summary>
        public static InMorphAdapterConfiguration LoadConfiguration()
        {
            var path = GetConfigFilePath();

            // A missing file gives null, not a default object, which lets callers tell a first
            // start from a loaded configuration.
            if (!File.Exists(path))
                return null;

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var config = Serializer.Deserialize<InMorphAdapterConfiguration>(json);

                // The BaseUrl step runs only when BaseUrl is set and the host or port is missing,
                // so explicit AdapterHost and AdapterPort values are never overwritten.
                if (config != null && !string.IsNullOrEmpty(config.BaseUrl) &&
                    (string.IsNullOrEmpty(config.AdapterHost) || config.AdapterPort <= 0))
                {
                    MigrateFromBaseUrl(config);
                }

                // This step must follow the BaseUrl step, because it compares the notification URL
                // with the host and port that step may have just filled.
                if (config != null)
                    MigrateNotificationBaseUrl(config);

                // Covers an explicit zero or negative port in the file as well as an absent one.
                if (config != null && config.TcpListenPort <= 0)
                {
                    config.TcpListenPort = InMorphAdapterConfiguration.DefaultTcpListenPort;
                }

                if (config != null && string.IsNullOrWhiteSpace(config.DatabasePath))
                {
                    config.DatabasePath = "data/inmorph.db";
                }

                return config;
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is rethrown as a general Exception that
                // keeps the original as its inner exception.
                throw new Exception($"Failed to load configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Сохранить конфигурацию в JSON-файл
        /// </summary>
        public static void SaveConfiguration(InMorphAdapterConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                var rawJson = Serializer.Serialize(config);
                var json = FormatJson(rawJson);
                var path = GetConfigFilePath();

                // The whole file is replaced with UTF-8 text in a single call.
                File.WriteAllText(path, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Удалить файл конфигурации
        /// </summary>
        public static void DeleteConfiguration()
        {
            var path = GetConfigFilePath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static void MigrateFromBaseUrl(InMorphAdapterConfiguration config)
        {
            try
            {
                var uri = new Uri(config.BaseUrl);
                config.AdapterHost = uri.Host;
                // Uri.Port falls back to the scheme default, so an http URL without a port gives
                // 80. 1080 is used only when Uri reports a non-positive port. A URL that does not
                // parse leaves both fields unchanged.
                config.AdapterPort = uri.Port > 0 ? uri.Port : 1080;
            }
            catch
            {
                // Не удалось распарсить BaseUrl — оставляем поля адаптера
            }
        }

        /// <summary>
        /// Переводит устаревший полный URL уведомлений в порт на том же хосте (HTTP API адаптера).
        /// </summary>
        private static void MigrateNotificationBaseUrl(InMorphAdapterConfiguration config)
        {
            if (string.IsNullOrWhiteSpace(config.NotificationServerBaseUrl))
                return;

            var normalized = config.NotificationServerBaseUrl.Trim().TrimEnd('/');
            var expectedAdapter = $"http://{config.AdapterHost?.Trim()}:{config.AdapterPort}";
            // A notification URL that equals the HL7 adapter address is dropped without setting
            // AdapterHttpPort. Example: with AdapterHost h and AdapterPort 2575, an http URL for h
            // on port 2575 is discarded, while one for h on port 8081 sets AdapterHttpPort to 8081
            // if it was unset.
            if (string.Equals(normalized, expectedAdapter, StringComparison.OrdinalIgnoreCase))
            {
                config.NotificationServerBaseUrl = null;
                return;
            }

            try
            {
                var uri = new Uri(normalized);
                // Existing AdapterHttpPort and AdapterHost values win over the URL; only unset
                // ones are filled.
                if (config.AdapterHttpPort <= 0 && uri.Port > 0)
                    config.AdapterHttpPort = uri.Port;
                if (string.IsNullOrWhiteSpace(config.AdapterHost) && !string.IsNullOrEmpty(uri.Host))
                    config.AdapterHost = uri.Host;
            }
            catch
            {
                // оставляем адрес адаптера по умолчанию
            }

            // The URL is cleared on every path, even when it failed to parse, so after loading
            // only AdapterHttpPort describes the HTTP API.
            config.NotificationServerBaseUrl = null;
        }

        /// <summary>
        /// Форматирование JSON с отступами для читаемости
        /// </summary>
        private static string FormatJson(string json)
        {
            // Outside strings, each opening bracket and each comma starts a new line, closing
            // brackets go on their own line one level out, colons gain a following space and
            // existing whitespace is dropped. Inside strings, everything is copied as is.
            if (string.IsNullOrWhiteSpace(json))
                return json;

            // Простое форматирование JSON с отступами
            var sb = new StringBuilder(json.Length + 64);
            // Two spaces per level. Example: {"a":1,"b":[2]} becomes six lines, with "a": 1, and
            // "b": [ at two spaces and 2 at four.
            int indentLevel = 0;
            bool inString = false;
            bool escapeNext = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (escapeNext)
                {
                    sb.Append(c);
                    escapeNext = false;
                    continue;
                }

                if (inString)
                {
                    // A backslash makes the next character literal, so an escaped quote inside a
                    // value does not end the string.
                    if (c == '\\')
                    {
                        escapeNext = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    sb.Append(c);
                    continue;
                }

                switch (c)
                {
                    case '"':
                        inString = true;
                        sb.Append(c);
                        break;

                    case '{':
                    case '[':
                        sb.Append(c);
                        sb.AppendLine();
                        indentLevel++;
                        sb.Append(new string(' ', indentLevel * 2));
                        break;

                    case '}':
                    case ']':
                        sb.AppendLine();
                        indentLevel--;
                        sb.Append(new string(' ', indentLevel * 2));
                        sb.Append(c);
                        break;

                    case ',':
                        sb.Append(c);
                        sb.AppendLine();
                        sb.Append(new string(' ', indentLevel * 2));
                        break;

                    case ':':
                        sb.Append(": ");
                        break;

                    default:
                        if (!char.IsWhiteSpace(c))
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
