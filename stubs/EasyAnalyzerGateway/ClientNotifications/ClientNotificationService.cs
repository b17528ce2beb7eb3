// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
using System;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;

namespace EasyAnalyzerGateway.ClientNotifications
{
    /// <summary>
    /// Периодический опрос уведомлений: новые сохраняются в таблицу &lt;prefix&gt;_client_notifications
    /// и передаются подписчикам один раз.
    /// </summary>
    public class ClientNotificationService : IDisposable
    {
        private readonly IClientNotificationAppConfiguration _configuration;
        private readonly IClientNotificationsDatabase _database;
        private readonly IClientNotificationTransport _transport;
        private readonly string _tableName;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Событие: получено новое уведомление
        /// </summary>
        public event EventHandler<ClientNotification> NotificationReceived;

        /// <summary>
        /// Событие: опрос не удался
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        public ClientNotificationService(IClientNotificationAppConfiguration configuration,
            IClientNotificationsDatabase database, IClientNotificationTransport transport, string tablePrefix)
        {
            _configuration = configuration;
            _database = database;
            _transport = transport;
            _tableName = tablePrefix + "_client_notifications";
        }

        /// <summary>
        /// Создать таблицу и опрашивать сразу, затем каждые NotificationsPollingIntervalSeconds
        /// </summary>
        public void Start()
        {
            if (!_configuration.NotificationsEnabled)
                return;

            using (var connection = _database.GetConnection())
            using (var command = new SQLiteCommand(
                $"CREATE TABLE IF NOT EXISTS {_tableName} (id TEXT PRIMARY KEY, message TEXT, received_at TEXT)",
                connection))
            {
                command.ExecuteNonQuery();
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => PollLoopAsync(token));
        }

        /// <summary>
        /// Опрос до Dispose(): отмена прерывает ожидание и завершает цикл
        /// </summary>
        private async Task PollLoopAsync(CancellationToken token)
        {
            var interval = TimeSpan.FromSeconds(_configuration.NotificationsPollingIntervalSeconds);
            while (true)
            {
                await PollAsync();
                await Task.Delay(interval, token);
            }
        }

        private async Task PollAsync()
        {
            try
            {
                var notifications = await _transport.GetNotificationsAsync();
                using (var connection = _database.GetConnection())
                {
                    foreach (var notification in notifications)
                    {
                        using (var command = new SQLiteCommand(
                            $"INSERT OR IGNORE INTO {_tableName} (id, message, received_at) VALUES (@id, @message, @receivedAt)",
                            connection))
                        {
                            command.Parameters.AddWithValue("@id", notification.Id);
                            command.Parameters.AddWithValue("@message", notification.Message);
                            command.Parameters.AddWithValue("@receivedAt", DateTime.Now.ToString("o"));
                            if (command.ExecuteNonQuery() == 1)
                                NotificationReceived?.Invoke(this, notification);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.GetBaseException().Message);
            }
        }

        public void Dispose()
        {
            _cts?.Cancel();
            _cts = null;
        }
    }
}
