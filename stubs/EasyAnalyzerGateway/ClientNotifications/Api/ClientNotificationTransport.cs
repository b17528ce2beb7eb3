// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
using System.Net.Http;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// GET {baseUrl}/api/notifications через переданный HttpClient
    /// </summary>
    public class ClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
        }
    }
}
