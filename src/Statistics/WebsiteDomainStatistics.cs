/*
 * Reads per-domain visit totals for one user over a time window from SQLite. Load checks arguments
 * and converts the DateTime bounds to FILETIME integers eagerly, then returns a lazy iterator that
 * opens a connection from the factory, runs one grouped query and yields an immutable record per
 * row.
 */
using NorveVia.UI.Framework.Guards;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    public class WebsiteDomainStatistics
    {
        /// <summary>
        /// Private, so instances come only from Load.
        /// </summary>
        private WebsiteDomainStatistics(uint visitCount, string domain)
        {
            VisitCount = visitCount;
            Domain = domain;
        }

        public string Domain { get; }

        public uint VisitCount { get; }

        public static IEnumerable<WebsiteDomainStatistics> Load(string userId, DateTime from, DateTime to, Func<SqliteConnection> connectionFactory)
        {
            Guard.ArgumentIsNotNull(connectionFactory, null, nameof(connectionFactory));

            Guard.ArgumentIsNotNullOrEmpty(userId, null, nameof(userId));

            // DateTime.MinValue maps to 0 because it precedes the FILETIME epoch of 1601; any
            // other earlier date throws, and later ones become 100-nanosecond UTC ticks.
            long filetimeFrom;
            if (from == DateTime.MinValue)
            {
                filetimeFrom = 0;
            }
            else if (from < DateTime.FromFileTime(0))
            {
                throw new ArgumentOutOfRangeException(nameof(from), from.ToString("u"),
                    "Requested time is out of range");
            }
            else
            {
                filetimeFrom = from.ToFileTime();
            }

            long filetimeTo;
            if (to == DateTime.MinValue)
            {
                filetimeTo = 0;
            }
            else if (to < DateTime.FromFileTime(0))
            {
                throw new ArgumentOutOfRangeException(nameof(to), to.ToString("u"),
                    "Requested time is out of range");
            }
            else
            {
                filetimeTo = to.ToFileTime();
            }

            return InternalLoad();
            // As a local iterator, the checks above throw at the call, while the connection opens
            // only once enumeration starts and closes when it ends or is disposed.
            IEnumerable<WebsiteDomainStatistics> InternalLoad()
            {
                using SqliteConnection connection = connectionFactory();
                // Rows match when interval lies in the half-open range [from, to); allowed and
                // blocked counts are summed per domain, largest first.
                connection.Open();

                using SqliteCommand querycmd = new SqliteCommand(
                    @"SELECT domain,
CAST(SUM(allowedRequests) + SUM(blockedRequests) AS INTEGER )  AS visitCount
FROM ParentalControlWebsiteStatistics
WHERE interval >= :filetimeFrom AND interval < :filetimeTo
AND userName = :userId
GROUP BY domain
ORDER BY visitCount DESC", connection);

                // Names come from nameof so they match the :userId, :filetimeTo and :filetimeFrom
                // placeholders; renaming those locals breaks the binding.
                var p = querycmd.CreateParameter();
                p.ParameterName = $":{nameof(userId)}";
                querycmd.Parameters.Add(p);
                p.Value = userId;

                p = querycmd.CreateParameter();
                p.ParameterName = $":{nameof(filetimeTo)}";
                querycmd.Parameters.Add(p);
                p.Value = filetimeTo;

                p = querycmd.CreateParameter();
                p.ParameterName = $":{nameof(filetimeFrom)}";
                querycmd.Parameters.Add(p);
                p.Value = filetimeFrom;

                using var reader = querycmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL total, as when either column sums to NULL, reaches Convert.ToUInt32
                    // as null and becomes 0; 3 allowed plus 2 blocked yields 5.
                    var visitCountValue = !reader.IsDBNull(1) ? reader.GetValue(1) : null;

                    var domain = reader.GetString(0);

                    yield return new WebsiteDomainStatistics(Convert.ToUInt32(visitCountValue), domain);
                }
            }
        }
    }
}
