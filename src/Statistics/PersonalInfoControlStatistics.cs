/*
 * Counts one user's personal-information control events inside a period and wraps the number in an
 * immutable PersonalInfoControlStatistics. Load validates its arguments, then GetCount runs one
 * COUNT query joined to TaskEvent. It opens and closes its own connection within the call.
 */
using System;
using Microsoft.Data.Sqlite;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    /// <summary>
    /// Статистика по передаче конфиденциальной информации третьим лицам
    /// </summary>
    public sealed class PersonalInfoControlStatistics
    {

        public PersonalInfoControlStatistics(uint count)
        {
            Count = count;
        }

        /// <summary>
        /// Кол-во блокировок передачи конфиденциальной информации.
        /// </summary>
        public uint Count { get; }

        /// <summary>
        /// Загрузить статистику по передаче конфиденциальной информации для заданного пользователя
        /// </summary>
        public static PersonalInfoControlStatistics Load(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            return new PersonalInfoControlStatistics(GetCount(userId, from, to, connectionFactory));
        }

        private static uint GetCount(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            // Every matching event is counted, with no filter on action. Both bounds are
            // exclusive, so an event stamped exactly at from or to is left out.
            var fromFileTime = from.ToFileTimeWithCheck();
            var toFileTime = to.ToFileTimeWithCheck();

            using (var connection = connectionFactory())
            {
                connection.Open();
                using var command = new SqliteCommand("SELECT COUNT(*) FROM ParentalControlPersonalInfoControlEvent as tbl\r\n                        INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id\r\n                        WHERE evt.timestamp > :fromFileTime\r\n                          AND evt.timestamp < :toFileTime\r\n                          AND tbl.userName = :userId", connection);
                // The parameter names must match the :fromFileTime, :toFileTime and :userId
                // placeholders; renaming only one side leaves a placeholder unbound and breaks the
                // query.
                var p = command.Parameters;
                p.Add(new SqliteParameter("fromFileTime", fromFileTime));
                p.Add(new SqliteParameter("toFileTime", toFileTime));
                p.Add(new SqliteParameter("userId", userId));
                // No matching rows give 0. A count above uint.MaxValue makes Convert.ToUInt32
                // throw OverflowException.
                return Convert.ToUInt32(command.ExecuteScalar());
            }
        }
    }

}
