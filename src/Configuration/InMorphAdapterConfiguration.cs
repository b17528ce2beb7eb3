/*
 * Holds the adapter's settings. It extends the shared AdapterConfiguration with the HTTP API port,
 * notification options, a notification URL string and the TCP port on which analyzer messages are
 * received, and it implements IClientNotificationAppConfiguration through its own notification
 * properties. The constructor fills defaults for the database path, listen port and sending
 * application, so a deserialized object keeps them for any value the file omits.
 */
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.ClientNotifications.Configuration;

namespace InMorph.Configuration
{
    /// <summary>
    /// Конфигурация адаптера InMorph
    /// </summary>
    public class InMorphAdapterConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        public const bool DefaultNotificationsEnabled = true;
        public const int DefaultNotificationsPollingIntervalSeconds = 60;
        public const int DefaultTcpListenPort = 2575;

        /// <summary>
        /// HTTP API порт адаптера (уведомления, config), не HL7 TCP (AdapterPort).
        /// </summary>
        public int AdapterHttpPort { get; set; }

        /// <summary>
        /// Устаревший полный URL уведомлений (при загрузке переводится в AdapterHttpPort).
        /// </summary>
        public string NotificationServerBaseUrl { get; set; }

        public bool NotificationsEnabled { get; set; } = DefaultNotificationsEnabled;

        public int NotificationsPollingIntervalSeconds { get; set; } = DefaultNotificationsPollingIntervalSeconds;

        /// <summary>
        /// Port of the TCP server that receives analyzer messages, separate from AdapterPort.
        /// LoadConfiguration replaces a non-positive value with DefaultTcpListenPort.
        /// </summary>
        public int TcpListenPort { get; set; }

        public InMorphAdapterConfiguration()
        {
            // Значения по умолчанию
            DatabasePath = "data/inmorph.db";
            TcpListenPort = DefaultTcpListenPort;
            SendingApplication = "InMorph";
        }
    }
}
