// Заглушка: заменяет интерфейс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
namespace EasyAnalyzerGateway.ClientNotifications.Configuration
{
    /// <summary>
    /// Настройки опроса уведомлений клиента
    /// </summary>
    public interface IClientNotificationAppConfiguration
    {
        bool NotificationsEnabled { get; }

        int NotificationsPollingIntervalSeconds { get; }
    }
}
