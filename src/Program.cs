/*
 * Settings are loaded, or written out as a default file when none exists, and then checked before
 * anything starts. Only when NotificationsEnabled is set are the transport host and polling
 * service created, and they are disposed after the TCP server's using block closes. Every frame
 * the server raises is decoded as UTF-8 and given to PrintMessage. PrintMessage prints heartbeats
 * and parsed results and skips messages that yield nothing.
 */
using System;
using System.Text;
using System.Threading;
using EasyAnalyzerGateway.ClientNotifications;
using EasyAnalyzerGateway.Core.Data;
using InMorph.Communication;
using InMorph.Configuration;
using InMorph.Notifications;
using InMorph.Parsers;

namespace InMorph
{
    /// <summary>
    /// Запуск адаптера: настройки, проверка, приём результатов от InMorph и опрос уведомлений до Ctrl+C
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var config = InMorphConfigurationManager.LoadConfiguration();
            // Null means no settings file exists, as LoadConfiguration returns null after
            // DeleteConfiguration in the manager tests. The defaults are saved so the user has a
            // file to fill in, and execution continues with those defaults into validation.
            if (config == null)
            {
                config = new InMorphAdapterConfiguration();
                InMorphConfigurationManager.SaveConfiguration(config);
                Console.WriteLine($"Создан файл настроек {InMorphConfigurationManager.GetConfigFilePath()}: заполните его и запустите программу снова.");
            }

            // All errors are printed at once and exit code 1 is returned before any server,
            // listener or poller is started.
            var validation = new InMorphConfigValidator(config).Validate();
            if (!validation.IsValid)
            {
                foreach (var error in validation.Errors)
                    Console.WriteLine(error);
                return 1;
            }

            var parser = new InMorphOruR01Parser();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the runtime from killing the process, so Ctrl+C only sets
                // the event and Main can leave the using block and dispose everything in order.
                e.Cancel = true;
                stopped.Set();
            };

            InMorphNotificationTransportHost transportHost = null;
            ClientNotificationService notifications = null;
            // When notifications are off, both stay null and the null-conditional Dispose calls
            // below do nothing.
            if (config.NotificationsEnabled)
            {
                transportHost = new InMorphNotificationTransportHost(config);
                // Rows go to the SQLite file at config.DatabasePath in a table named from
                // TablePrefix, which the notification tests show as inmorph_client_notifications.
                notifications = new ClientNotificationService(
                    new InMorphNotificationConfiguration(config),
                    new InMorphNotificationDatabase(new DatabaseManager(config.DatabasePath)),
                    transportHost.Transport,
                    InMorphNotificationConstants.TablePrefix);
                notifications.NotificationReceived += (sender, notification) =>
                    Console.WriteLine($"Уведомление {notification.Id}: {notification.Message}");
                notifications.ErrorOccurred += (sender, message) => Console.WriteLine("Ошибка опроса уведомлений: " + message);
                notifications.Start();
            }

            using (var server = new InMorphTcpServer())
            {
                server.ConnectionAccepted += (sender, e) => Console.WriteLine("Анализатор подключился");
                server.ConnectionClosed += (sender, e) => Console.WriteLine("Анализатор отключился");
                server.ErrorOccurred += (sender, message) => Console.WriteLine("Ошибка: " + message);
                server.MessageReceived += (sender, message) => PrintMessage(parser, Encoding.UTF8.GetString(message));

                server.Start(config.TcpListenPort);
                Console.WriteLine($"Приём от InMorph на порту {config.TcpListenPort}. Выход: Ctrl+C");
                // The main thread blocks here until Ctrl+C, and leaving the using block then
                // disposes the server.
                stopped.WaitOne();
            }

            // The service is disposed before the host because it polls through the host's
            // Transport.
            notifications?.Dispose();
            transportHost?.Dispose();

            return 0;
        }

        private static void PrintMessage(InMorphOruR01Parser parser, string message)
        {
            // Heartbeats are recognised by MSH-16 and are never parsed as results.
            if (InMorphOruR01Parser.IsHeartbeat(message))
            {
                Console.WriteLine("Heartbeat от анализатора");
                return;
            }

            // Parse returns null for a type other than ORU^R01, for a missing specimen id or for a
            // message without usable OBX results, as the parser tests show.
            var result = parser.Parse(message);
            if (result == null)
            {
                Console.WriteLine("Сообщение не содержит результата");
                return;
            }

            Console.WriteLine($"Проба {result.SpecimenId}, время анализа {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}");
            // Each entry is a test code taken from OBX-3 and its value, for example WBC = 7.5.
            foreach (var item in result.Results)
                Console.WriteLine($"  {item.Key} = {item.Value}");
        }
    }
}
