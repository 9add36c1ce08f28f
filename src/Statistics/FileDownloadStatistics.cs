/*
 * Counts one user's file download events that have a positive action inside a period, and wraps
 * the number in a FileDownloadStatistics. Load checks its arguments, then GetBlockedCount runs one
 * COUNT query joined to TaskEvent. The connection is opened and closed within the call.
 */
using System;
using NorveVia.UI.Framework.Guards;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    /// <summary>
    /// Класс, инкапсулирующий статистику по загрузке файлов
    /// </summary>
    public class FileDownloadStatistics
    {
        public FileDownloadStatistics(uint blocked) => Blocked = blocked;
        /// <summary>
        /// Кол-во заблокированных попыток загрузки
        /// </summary>
        public uint Blocked { get; }

        /// <summary>
        /// Загрузить статистику по загрузке файлов для заданного пользователя
        /// </summary>
        public static FileDownloadStatistics Load(string userId, DateTime from,
            DateTime to, Func<SqliteConnection> connectionFactory)
        {
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            return new FileDownloadStatistics(GetBlockedCount(userId, from, to, connectionFactory));
        }

        private static uint GetBlockedCount(string userId, DateTime from, DateTime to,
            Func<SqliteConnection> connectionFactory)
        {
            // Both bounds are exclusive: an event whose TaskEvent timestamp equals from or to is
            // not counted.
            var fromFileTime = from.ToFileTimeWithCheck();
            var toFileTime = to.ToFileTimeWithCheck();

            // The command is declared after the connection, so it is disposed first when the block
            // ends.
            using (var connection = connectionFactory())
            {
                connection.Open();
                using var command = new SqliteCommand("SELECT COUNT(*) FROM ParentalControlFileDownloadEvent AS tbl\r\n                        INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id\r\n                        WHERE evt.timestamp > :fromFileTime\r\n                          AND evt.timestamp < :toFileTime\r\n                          AND tbl.userName =  :userId\r\n                          AND action > 0", connection);
                command.Parameters.Add(new SqliteParameter("fromFileTime", fromFileTime));
                command.Parameters.Add(new SqliteParameter("toFileTime", toFileTime));
                command.Parameters.Add(new SqliteParameter("userId", userId));
                // COUNT(*) returns a 64-bit integer, and no matching rows give 0. Convert.ToUInt32
                // throws OverflowException if the count exceeds uint.MaxValue.
                return Convert.ToUInt32(command.ExecuteScalar());
            }
        }
    }
}
