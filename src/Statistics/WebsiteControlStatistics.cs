/*
 * Assembles a user's website control report for a time window: overall allowed and denied totals
 * plus per-domain and per-category breakdowns. Load fetches the totals at once through
 * WebsiteActionsStatistics and stores the domain and category sequences as their own Load methods
 * return them. The category sequence is a lazy query, so each enumeration of Categories opens a
 * new connection and reads the database again.
 */
using System;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    using System.Collections.Generic;
    using System.Linq;
    using NorveVia.UI.Framework.Guards;

    public class WebsiteControlStatistics
    {
        public WebsiteControlStatistics(
            uint totalAllowedCount,
            uint totalDeniedCount,
            IEnumerable<WebsiteDomainStatistics> domains,
            IEnumerable<WebsiteCategoryStatistics> categories)
        {
            TotalAllowedCount = totalAllowedCount;
            TotalDeniedCount = totalDeniedCount;

            Domains = domains;
            Categories = categories;
        }

        public uint TotalAllowedCount { get; }

        public uint TotalDeniedCount { get; }

        /// <summary>
        /// Throws OverflowException when the two counts add up to more than uint.MaxValue.
        /// </summary>
        public uint TotalCount => checked(TotalAllowedCount + TotalDeniedCount);

        public IEnumerable<WebsiteDomainStatistics> Domains { get; }
        public IEnumerable<WebsiteCategoryStatistics> Categories { get; }

        public static WebsiteControlStatistics Load(string userId, DateTime from, DateTime to, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
        {
            Guard.ArgumentIsNotNull(connectionFactory, "The ``NotNull'' contract of parameter ``connectionFactory'' has been violated.", "connectionFactory");
            Guard.IsNotNullOrEmpty(userId, "The ``NotNullOrEmpty'' contract of parameter ``userId'' has been violated. Parameter name: userId", "userId");

            // FirstOrDefault reads the single summing row and disposes the enumerator, which
            // closes that connection; a missing row falls back to zero counts.
            var totals = WebsiteActionsStatistics.Load(userId, from, to, connectionFactory).FirstOrDefault();
            var allowedCount = totals?.AllowedCount ?? 0;
            var blockedCount = totals?.BlockedCount ?? 0;

            return new WebsiteControlStatistics(
                allowedCount,
                blockedCount,
                WebsiteDomainStatistics.Load(userId, from, to, connectionFactory),
                WebsiteCategoryStatistics.Load(userId, from, to, connectionFactory)
            );
        }
    }
}
