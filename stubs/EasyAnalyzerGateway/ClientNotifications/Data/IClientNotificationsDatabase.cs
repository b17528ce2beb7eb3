// Заглушка: заменяет интерфейс библиотеки шлюза EasyAnalyzerGateway.ClientNotifications, которой здесь нет.
using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// База, в которой хранятся уведомления
    /// </summary>
    public interface IClientNotificationsDatabase
    {
        SQLiteConnection GetConnection();
    }
}
