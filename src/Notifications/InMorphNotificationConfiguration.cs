/*
 * Presents an InMorphAdapterConfiguration as IClientNotificationAppConfiguration. When no
 * configuration object was given, it falls back to the class defaults: enabled, with a 60-second
 * polling interval.
 */
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using InMorph.Configuration;

namespace InMorph.Notifications
{
    internal sealed class InMorphNotificationConfiguration : IClientNotificationAppConfiguration
    {
        private readonly InMorphAdapterConfiguration _config;

        public InMorphNotificationConfiguration(InMorphAdapterConfiguration config)
        {
            _config = config;
        }

        public bool NotificationsEnabled => _config?.NotificationsEnabled ?? InMorphAdapterConfiguration.DefaultNotificationsEnabled;

        public int NotificationsPollingIntervalSeconds =>
            _config?.NotificationsPollingIntervalSeconds ?? InMorphAdapterConfiguration.DefaultNotificationsPollingIntervalSeconds;
    }
}
