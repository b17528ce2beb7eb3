// Заглушка: заменяет интерфейс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
using System.Threading.Tasks;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Получение уведомлений из HTTP API адаптера
    /// </summary>
    public interface IClientNotificationTransport
    {
        Task<ClientNotification[]> GetNotificationsAsync();
    }
}
