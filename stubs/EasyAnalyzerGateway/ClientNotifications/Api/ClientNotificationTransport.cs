// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// GET {baseUrl}/api/notifications через переданный HttpClient
    /// </summary>
    public class ClientNotificationTransport : IClientNotificationTransport
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
        }

        public async Task<ClientNotification[]> GetNotificationsAsync()
        {
            using (var response = await _httpClient.GetAsync(_baseUrl + "/api/notifications").ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Serializer.Deserialize<ClientNotification[]>(json);
            }
        }
    }
}
