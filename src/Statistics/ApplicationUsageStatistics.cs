/*
 * Reads per-run application usage rows for one user from the
 * ParentalControlApplicationUsageStatistics table, clipped to a requested period. Load checks its
 * arguments and turns the period bounds into file-time numbers at once. It then hands them to
 * LoadRows, an iterator that opens the connection and runs the query only when the caller starts
 * enumerating. Each row becomes one immutable ApplicationUsageStatistics. The connection, command
 * and reader stay open until the enumeration ends or its enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using NorveVia.UI.Framework.Guards;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    /// <summary>
    /// Чтение статистики по приложениям
    /// </summary>
    public class ApplicationUsageStatistics
    {
        public ApplicationUsageStatistics(ulong startCount, string uuid, TimeSpan duration, long appId, string appName, string appPath)
        {
            StartCount = startCount;
            Uuid       = uuid;
            Duration   = duration;
            AppId      = appId;
            AppName    = appName;
            AppPath    = appPath;
        }
        /// <summary>
        /// Psl app id
        /// </summary>
        public long AppId { get;}

        /// <summary>
        /// Имя приложения
        /// </summary>
        public string AppName { get; }

        /// <summary>
        /// Путь к приложению
        /// </summary>
        public string AppPath { get; }

        /// <summary>
        /// Продолжительнось использования
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Кол-во запусков
        /// </summary>
        public ulong StartCount { get; }

        /// <summary>
        /// UUID приложения
        /// </summary>
        public string Uuid { get; }

        /// <summary>
        /// Загрузка статистики по приложениям для заданного пользователя, за заданный период
        /// </summary>
        /// <param name="userId">User name. Login.</param>
        /// <param name="from">Начало периода. DateTime.MinValue - начало времен.</param>
        /// <param name="to">Конец периода.</param>
        /// <returns>Статистика по приложениям.</returns>
        public static IEnumerable<ApplicationUsageStatistics> Load(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            // Load itself is not an iterator, so these guards and the range checks below throw at
            // the call rather than on first enumeration of the result.
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            long toTimestamp;
            // DateTime.MinValue maps to 0, the file-time origin. Any other value earlier than
            // DateTime.FromFileTime(0) is rejected with an exception that carries the value in "u"
            // format.
            if (to == DateTime.MinValue)
            {
                toTimestamp = 0;
            }
            else
            {
                // ToFileTime converts local time to UTC file time, counted in 100-nanosecond ticks
                // since 1601. FromFileTime(0) is that same origin expressed in local time.
                if (to < DateTime.FromFileTime(0))
                    throw new ArgumentOutOfRangeException(nameof(to), to.ToString("u"), "Requested time is out of range");
                toTimestamp = to.ToFileTime();
            }
            long fromTimestamp;
            if (from == DateTime.MinValue)
            {
                fromTimestamp = 0;
            }
            else
            {
                if (from < DateTime.FromFileTime(0))
                    throw new ArgumentOutOfRangeException(nameof(from), from.ToString("u"), "Requested time is out of range");
                fromTimestamp = from.ToFileTime();
            }

            return LoadRows(userId, fromTimestamp, toTimestamp, connectionFactory);
        }

        private static IEnumerable<ApplicationUsageStatistics> LoadRows(
            string userId,
            long fromTimestamp,
            long toTimestamp,
            Func<SqliteConnection> connectionFactory
        )
        {
            using var connection = connectionFactory();
            connection.Open();
            // Each valid row is one run, clipped to the window: duration = MIN(stopTime or
            // lastWorkTime, to) - MAX(startTime, from). For example, startTime 100, stopTime NULL,
            // lastWorkTime 500, from 200 and to 400 give 400 - 200 = 200. Rows are not grouped, so
            // startCount is a constant 1.
            using var querycmd = new SqliteCommand(@"SELECT appId,
                                     appName,
                                     appPath,
                                     uuid,
                                     MIN(coalesce(stopTime, lastWorkTime), :_toTimestamp) - MAX(startTime, :_fromTimestamp) as duration,
                                     1 as startCount
                                  FROM ParentalControlApplicationUsageStatistics
                                  WHERE isValid = 1 AND lastWorkTime > :_fromTimestamp AND startTime < :_toTimestamp AND userName = :_userId
                                  ORDER BY duration DESC", connection);
            // Parameters are bound by name without the ':' prefix that the SQL text uses.
            var p0 = querycmd.CreateParameter();
            p0.ParameterName = "_userId";
            querycmd.Parameters.Add(p0);
            p0.Value = userId;
            var p1 = querycmd.CreateParameter();
            p1.ParameterName = "_fromTimestamp";
            querycmd.Parameters.Add(p1);
            p1.Value = fromTimestamp;
            var p2 = querycmd.CreateParameter();
            p2.ParameterName = "_toTimestamp";
            querycmd.Parameters.Add(p2);
            p2.Value = toTimestamp;
            using var reader = querycmd.ExecuteReader();
            while (reader.Read())
            {
                // Columns are read by position, so the SELECT order must stay as it is. A NULL
                // startCount or duration becomes null here, and Convert turns null into 0.
                var startCount = reader.IsDBNull(5) ? null : reader.GetValue(5);
                var duration = reader.IsDBNull(4) ? null : reader.GetValue(4);
                var uuid = reader.GetString(3);
                var appPath = reader.GetString(2);
                var appName = reader.GetString(1);
                var appId = reader.GetInt64(0);
                // File-time units are 100 nanoseconds, the same as TimeSpan ticks, so a difference
                // of 200 becomes 20 microseconds.
                yield return new ApplicationUsageStatistics(Convert.ToUInt64(startCount), uuid, TimeSpan.FromTicks(Convert.ToInt64(duration)), appId, appName, appPath);
            }
        }
    }

}
