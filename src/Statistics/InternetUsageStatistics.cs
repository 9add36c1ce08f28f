/*
 * Fills the inherited UsagePeriods with the user's internet usage periods from
 * UsagePeriod.LoadInternetUsage. The sequence is lazy, so its query runs only when UsagePeriods is
 * enumerated.
 */
using System;
using NorveVia.UI.Framework.Guards;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    public class InternetUsageStatistics : UsageStatistics
    {
        /// <inheritdoc />
        public override void LoadStatistics(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            UsagePeriods = UsagePeriod.LoadInternetUsage(userId, from, to, connectionFactory);
        }
    }
}
