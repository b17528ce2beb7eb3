/*
 * Gives the notification library access to the adapter's DatabaseManager through
 * IClientNotificationsDatabase and returns whatever connection the manager supplies. A null
 * manager is rejected at construction.
 */
using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace InMorph.Notifications
{
    internal sealed class InMorphNotificationDatabase : IClientNotificationsDatabase
    {
        private readonly DatabaseManager _databaseManager;

        public InMorphNotificationDatabase(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        public SQLiteConnection GetConnection()
        {
            return _databaseManager.GetConnection();
        }
    }
}
