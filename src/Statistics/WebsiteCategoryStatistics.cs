/*
 * Breaks one user's allowed and blocked website request counts for a time window down by website
 * category, reading them from SQLite. Load validates the user and connection factory and converts
 * both bounds to file-time integers the same way as the totals query. LoadRows then runs a query
 * that expands each row's category bit mask into the values listed in
 * ParentalControlWebsiteCategoryEnum and yields one object per category. Instances come only from
 * Load, because the constructor is private.
 */
using System;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    using System.Collections.Generic;

    public class WebsiteCategoryStatistics
    {
        public uint AllowedCount { get; }

        public uint BlockedCount { get; }

        public WebsiteCategory Category { get; }

        private WebsiteCategoryStatistics(uint blockedCount, uint allowedCount, WebsiteCategory category)
        {
            BlockedCount = blockedCount;
            AllowedCount = allowedCount;
            Category = category;
        }

        /// <summary>
        /// Guards and range checks run when Load is called; the database is read only when the
        /// returned sequence is enumerated, and again on each new enumeration.
        /// </summary>
        public static IEnumerable<WebsiteCategoryStatistics> Load(string userId, DateTime from, DateTime to, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
        {
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            long fromInt;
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

        private static IEnumerable<WebsiteCategoryStatistics> LoadRows(string userId, long fromInt, long toInt, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
        {
            using var connection = connectionFactory();
            connection.Open();

            // The inner query first sums counts per distinct categories mask. The join then
            // matches each enum value n above 0 to masks with bit n-1 set, and value 0 only to a
            // mask of 0. A mask of 5 (bits 0 and 2) therefore adds its counts to categories 1 and
            // 3, so per-category sums can exceed the overall totals. Categories with no matching
            // rows produce no row.
            using var querycmd = new Microsoft.Data.Sqlite.SqliteCommand(
                "SELECT category AS category,\r\n" +
                "                                     SUM(allowedRequests) AS allowedCount,\r\n" +
                "                                     SUM(blockedRequests) AS blockedCount\r\n" +
                "                                     FROM\r\n" +
                "                                     (SELECT categories,\r\n" +
                "                                             SUM(allowedRequests) AS allowedRequests,\r\n" +
                "                                             SUM(blockedRequests) AS blockedRequests\r\n" +
                "                                             FROM ParentalControlWebsiteStatistics\r\n" +
                "                                             WHERE interval >= :from\r\n" +
                "                                                     AND interval < :to\r\n" +
                "                                                     AND userName = :userId\r\n" +
                "                                             GROUP BY categories)\r\n" +
                "                                     INNER JOIN\r\n" +
                "                                             (SELECT value AS category FROM ParentalControlWebsiteCategoryEnum)\r\n" +
                "                                     ON (category <> 0 AND categories & (1 << (category - 1)) <> 0) OR (category = 0 AND categories = 0)\r\n" +
                "                                GROUP BY category;",
                connection
            );
            var p = querycmd.CreateParameter(); p.ParameterName = ":userId";querycmd.Parameters.Add(p);
            p.Value = userId;
            p = querycmd.CreateParameter(); p.ParameterName = ":to";querycmd.Parameters.Add(p);
            p.Value = toInt;
            p = querycmd.CreateParameter(); p.ParameterName = ":from";querycmd.Parameters.Add(p);
            p.Value = fromInt;
            // The connection, command and reader stay open until enumeration of this iterator
            // finishes or its enumerator is disposed.
            using var reader = querycmd.ExecuteReader();

            while (reader.Read())
            {
                // A NULL sum becomes 0 through Convert.ToUInt32, and a sum outside the uint range
                // throws OverflowException.
                object blockedCount = !reader.IsDBNull(2) ? reader.GetValue(2) : null;
                object allowedCount = !reader.IsDBNull(1) ? reader.GetValue(1) : null;
                // The category comes back as a 64-bit integer; the checked cast throws
                // OverflowException for values beyond int, and the enum cast does not check that
                // the value is a defined member.
                long category = reader.GetInt64(0);

                yield return new WebsiteCategoryStatistics(
                    Convert.ToUInt32(blockedCount),
                    Convert.ToUInt32(allowedCount),
                    (WebsiteCategory)checked((int)category)
                );
            }

        }
    }
}
