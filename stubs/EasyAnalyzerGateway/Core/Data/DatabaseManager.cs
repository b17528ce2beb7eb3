// Заглушка: заменяет класс библиотеки шлюза EasyAnalyzerGateway.Core, которой здесь нет.
using System;
using System.Data.SQLite;
using System.IO;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Подключения к базе SQLite программы (относительный путь — рядом с exe)
    /// </summary>
    public class DatabaseManager
    {
        private readonly string _databasePath;

        public DatabaseManager(string databasePath)
        {
            _databasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, databasePath);
        }

        /// <summary>
        /// Открытое подключение к файлу базы; закрывает вызывающий
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath));
            var connection = new SQLiteConnection("Data Source=" + _databasePath);
            connection.Open();
            return connection;
        }
    }
}
