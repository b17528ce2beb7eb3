// Заглушка: заменяет HTTP API адаптера (источник уведомлений клиента), которого здесь нет.
// Запуск: mono AdapterHttpApi.exe <порт> <notifications.json>
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AdapterHttpApi
{
    /// <summary>
    /// GET /api/notifications: 401 без Basic-авторизации, иначе содержимое файла уведомлений
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string notificationsFile = args[1];

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            Console.WriteLine($"HTTP API адаптера на порту {port}, уведомления из {notificationsFile}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                var authorization = request.Headers["Authorization"];
                string equipmentId = null;

                if (authorization == null || !authorization.StartsWith("Basic "))
                {
                    response.StatusCode = 401;
                }
                else
                {
                    equipmentId = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
                    var body = File.ReadAllBytes(notificationsFile);
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }

                Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} оборудование {equipmentId ?? "-"}: {response.StatusCode}");
                response.Close();
            }
        }
    }
}
