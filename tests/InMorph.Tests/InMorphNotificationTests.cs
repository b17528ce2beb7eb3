/*
 * The notification path is run end to end. An HttpListener on a free port answers as the adapter's
 * HTTP API, InMorphNotificationTransportHost builds the authenticated transport from
 * configuration, and ClientNotificationService polls it into a new SQLite file. The other tests
 * check the order in which the notification base URL is chosen and that a configuration without
 * any address is refused.
 */
using System;
using System.Data.SQLite;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.ClientNotifications;
using EasyAnalyzerGateway.Core.Data;
using InMorph.Configuration;
using InMorph.Notifications;
using Xunit;

namespace InMorph.Tests
{
    public class InMorphNotificationTests
    {
        [Fact]
        public async Task StoresAndRaisesEachNewNotificationOnce()
        {
            // Binding to port 0 lets the OS choose a free port; it is read and then released so
            // the HttpListener can take it.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();

            var config = new InMorphAdapterConfiguration
            {
                AdapterHost = "localhost",
                AdapterHttpPort = port,
                EquipmentId = "INMORPH-01",
                NotificationsPollingIntervalSeconds = 1,
                DatabasePath = "data/notifications-" + Guid.NewGuid().ToString("N") + ".db"
            };
            var database = new InMorphNotificationDatabase(new DatabaseManager(config.DatabasePath));
            var received = 0;
            string authorization = null;

            var api = new HttpListener();
            api.Prefixes.Add($"http://+:{port}/");
            api.Start();
            var serving = Task.Run(async () =>
            {
                // Exactly three requests are served, each returning the same ids n1 and n2. With a
                // 1-second interval, the first poll is immediate and the next two follow at
                // one-second steps.
                for (int request = 1; request <= 3; request++)
                {
                    var context = await api.GetContextAsync();
                    // The variable is overwritten on every request, so the check below sees the
                    // header of the last one.
                    authorization = context.Request.Headers["Authorization"];
                    var body = Encoding.UTF8.GetBytes("[{\"id\": \"n1\", \"message\": \"Первое\"}, {\"id\": \"n2\", \"message\": \"Второе\"}]");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            using (var host = new InMorphNotificationTransportHost(config))
            using (var service = new ClientNotificationService(new InMorphNotificationConfiguration(config), database,
                host.Transport, InMorphNotificationConstants.TablePrefix))
            {
                service.NotificationReceived += (sender, notification) => Interlocked.Increment(ref received);
                service.Start();
                // The 10-second delay is a timeout: if three requests have not arrived by then,
                // WhenAny returns the delay and the assertion fails. Leaving the using blocks
                // stops polling before the listener is closed.
                Assert.Same(serving, await Task.WhenAny(serving, Task.Delay(10000)));
            }
            api.Close();

            // EquipmentId is used as both the user name and the password of Basic authorisation.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("INMORPH-01:INMORPH-01")), authorization);
            // Three polls returned the same two ids, so each id must have raised the event once:
            // 2, not 6.
            Assert.Equal(2, received);
            using (var connection = database.GetConnection())
            using (var command = new SQLiteCommand("SELECT COUNT(*) FROM inmorph_client_notifications", connection))
            {
                // SQLite returns COUNT(*) as a 64-bit integer, hence 2L.
                Assert.Equal(2L, command.ExecuteScalar());
            }
        }

        [Fact]
        public void ResolvesNotificationBaseUrlInOrder()
        {
            var config = new InMorphAdapterConfiguration
            {
                AdapterHost = "lab-host",
                AdapterHttpPort = 8085,
                NotificationServerBaseUrl = "http://notify-host:8090/",
                BaseUrl = "https://old-host:1080/"
            };
            // The order is: AdapterHost with a non-zero AdapterHttpPort, then
            // NotificationServerBaseUrl, then BaseUrl. The trailing slash is always removed from
            // the result.
            Assert.Equal("http://lab-host:8085", InMorphNotificationTransportHost.ResolveNotificationBaseUrl(config));

            config.AdapterHttpPort = 0;
            Assert.Equal("http://notify-host:8090", InMorphNotificationTransportHost.ResolveNotificationBaseUrl(config));

            config.NotificationServerBaseUrl = null;
            Assert.Equal("https://old-host:1080", InMorphNotificationTransportHost.ResolveNotificationBaseUrl(config));

            config.BaseUrl = "old-host:1080";
            // A BaseUrl with no scheme is not accepted as a URL, so nothing is resolved.
            Assert.Null(InMorphNotificationTransportHost.ResolveNotificationBaseUrl(config));
        }

        [Fact]
        public void HostRefusesConfigurationWithoutAddress()
        {
            // A default configuration has no address to resolve, so the constructor throws instead
            // of building a transport.
            Assert.Throws<InvalidOperationException>(() => new InMorphNotificationTransportHost(new InMorphAdapterConfiguration()));
        }
    }
}
