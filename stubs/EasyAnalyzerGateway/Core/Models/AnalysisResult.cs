// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.Core, которой здесь нет.
using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Результат анализа одной пробы
    /// </summary>
    public class AnalysisResult
    {
        public string SpecimenId { get; set; }

        public DateTime AnalysisDateTime { get; set; }

        /// <summary>
        /// Код теста → значение
        /// </summary>
        public Dictionary<string, string> Results { get; } = new Dictionary<string, string>();
    }
}
