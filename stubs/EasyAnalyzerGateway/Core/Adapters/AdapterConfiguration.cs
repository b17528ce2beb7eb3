// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.Core, которой здесь нет.
namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Общие настройки адаптера шлюза
    /// </summary>
    public class AdapterConfiguration
    {
        public string AdapterHost { get; set; }

        public int AdapterPort { get; set; }

        public string EquipmentId { get; set; }

        public int LogRetentionDays { get; set; }

        /// <summary>
        /// Устаревший полный URL адаптера
        /// </summary>
        public string BaseUrl { get; set; }

        public int TimeoutMs { get; set; }

        public string DatabasePath { get; set; }

        public string SendingApplication { get; set; }
    }
}
