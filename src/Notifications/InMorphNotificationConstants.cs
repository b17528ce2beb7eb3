/*
 * Shared values for the notification feature: a table name prefix, and the polling interval bounds
 * of 15 to 3600 seconds that the validator enforces.
 */
namespace InMorph.Notifications
{
    internal static class InMorphNotificationConstants
    {
        public const string TablePrefix = "inmorph";
        public const int MinNotificationsPollingIntervalSeconds = 15;
        public const int MaxNotificationsPollingIntervalSeconds = 3600;
    }
}
