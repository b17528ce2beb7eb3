using System;
using System.Text;
using System.Threading;
using InMorph.Communication;
using InMorph.Configuration;
using InMorph.Parsers;

namespace InMorph
{
    /// <summary>
    /// Запуск адаптера: настройки, проверка, приём результатов от InMorph до Ctrl+C
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var config = InMorphConfigurationManager.LoadConfiguration();
            if (config == null)
            {
                config = new InMorphAdapterConfiguration();
                InMorphConfigurationManager.SaveConfiguration(config);
                Console.WriteLine($"Создан файл настроек {InMorphConfigurationManager.GetConfigFilePath()}: заполните его и запустите программу снова.");
            }

            var validation = new InMorphConfigValidator(config).Validate();
            if (!validation.IsValid)
            {
                foreach (var error in validation.Errors)
                    Console.WriteLine(error);
                return 1;
            }

            var parser = new InMorphOruR01Parser();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            using (var server = new InMorphTcpServer())
            {
                server.ConnectionAccepted += (sender, e) => Console.WriteLine("Анализатор подключился");
                server.ConnectionClosed += (sender, e) => Console.WriteLine("Анализатор отключился");
                server.ErrorOccurred += (sender, message) => Console.WriteLine("Ошибка: " + message);
                server.MessageReceived += (sender, message) => PrintMessage(parser, Encoding.UTF8.GetString(message));

                server.Start(config.TcpListenPort);
                Console.WriteLine($"Приём от InMorph на порту {config.TcpListenPort}. Выход: Ctrl+C");
                stopped.WaitOne();
            }

            return 0;
        }

        private static void PrintMessage(InMorphOruR01Parser parser, string message)
        {
            if (InMorphOruR01Parser.IsHeartbeat(message))
            {
                Console.WriteLine("Heartbeat от анализатора");
                return;
            }

            var result = parser.Parse(message);
            if (result == null)
            {
                Console.WriteLine("Сообщение не содержит результата");
                return;
            }

            Console.WriteLine($"Проба {result.SpecimenId}, время анализа {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}");
            foreach (var item in result.Results)
                Console.WriteLine($"  {item.Key} = {item.Value}");
        }
    }
}
