// Заглушка: заменяет интерфейс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Получение уведомлений из HTTP API адаптера
    /// </summary>
    public interface IClientNotificationTransport
    {
    }
}
