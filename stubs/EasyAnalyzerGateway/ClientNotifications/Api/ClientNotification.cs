// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Уведомление клиента из HTTP API адаптера
    /// </summary>
    public class ClientNotification
    {
        public string Id { get; set; }

        public string Message { get; set; }
    }
}
