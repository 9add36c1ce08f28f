/*
 * Reads one user's total allowed and blocked website request counts for a time window from the
 * ParentalControlWebsiteStatistics table in SQLite. Load checks its arguments and turns both
 * DateTime bounds into file-time integers. It then hands them to LoadRows, which opens a
 * connection from the factory, runs a summing query and wraps each result row.
 */
using System;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    using System.Collections.Generic;

    internal class WebsiteActionsStatistics
    {
        public uint AllowedCount { get; }

        public uint BlockedCount { get; }

        public WebsiteActionsStatistics(uint blockedCount, uint allowedCount)
        {
            BlockedCount = blockedCount;
            AllowedCount = allowedCount;
        }

        /// <summary>
        /// Load is not an iterator, so the null checks and range errors surface when it is called,
        /// while the query waits until the returned sequence is enumerated.
        /// </summary>
        public static IEnumerable<WebsiteActionsStatistics> Load(string userId, DateTime from, DateTime to, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
        {
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            long fromInt;
            // DateTime.MinValue stands for an open bound and maps to 0; other times before the
            // file-time epoch cannot be converted by ToFileTime, so they are rejected here.
            if (from == DateTime.MinValue)
                fromInt = 0;
            else if (from < DateTime.FromFileTime(0))
                throw new ArgumentOutOfRangeException(nameof(from), from.ToString("u"), $"Requested time is out of range");
            else
                fromInt = from.ToFileTime();

            long toInt;
            if (to == DateTime.MinValue)
                toInt = 0;
            else if (to < DateTime.FromFileTime(0))
                throw new ArgumentOutOfRangeException(nameof(to), to.ToString("u"), $"Requested time is out of range");
            else
                toInt = to.ToFileTime();

            return LoadRows(userId, fromInt, toInt, connectionFactory);
        }

        /// <summary>
        /// As an iterator, this opens the connection only on the first MoveNext, and the using
        /// declarations dispose the reader, command and connection when enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        private static IEnumerable<WebsiteActionsStatistics> LoadRows(string userId, long fromInt, long toInt, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
        {
            using var connection = connectionFactory();
            connection.Open();
            // SUM without GROUP BY returns exactly one row even when nothing matches; the range is
            // half-open, so a row whose interval equals the end bound is excluded.
            using var querycmd = new Microsoft.Data.Sqlite.SqliteCommand(
                "SELECT SUM(allowedRequests) AS allowedCount,\r\n" +
                "                                     SUM(blockedRequests) AS blockedCount\r\n" +
                "                                  FROM ParentalControlWebsiteStatistics\r\n" +
                "                                  WHERE interval >= :from AND interval < :to\r\n" +
                "                                    AND userName = :userId",
                connection
            );
            // Parameters bind by name, so the order they are added in does not matter; each Value
            // is set after Add on the same parameter object.
            var p = querycmd.CreateParameter(); p.ParameterName = ":userId"; querycmd.Parameters.Add(p);
            p.Value = userId;
            p = querycmd.CreateParameter(); p.ParameterName = ":to"; querycmd.Parameters.Add(p);
            p.Value = toInt;
            p = querycmd.CreateParameter(); p.ParameterName = ":from"; querycmd.Parameters.Add(p);
            p.Value = fromInt;
            using var reader = querycmd.ExecuteReader();

            while (reader.Read())
            {
                // SUM over no matching rows gives NULL, which becomes null here and 0 through
                // Convert.ToUInt32; a sum outside the uint range makes Convert throw
                // OverflowException.
                object blockedCount = !reader.IsDBNull(1) ? reader.GetValue(1) : null;
                object allowedCount = !reader.IsDBNull(0) ? reader.GetValue(0) : null;

                // The constructor takes the blocked count first, the reverse of the column order.
                yield return new WebsiteActionsStatistics(
                    Convert.ToUInt32(blockedCount),
                    Convert.ToUInt32(allowedCount)
                );
            }
        }
    }
}
