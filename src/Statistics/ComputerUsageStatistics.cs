/*
 * Fills the inherited UsagePeriods with the user's clipped computer usage periods. The assigned
 * sequence is lazy, so the database is queried only when UsagePeriods is enumerated, and again on
 * each further enumeration.
 */
using System;
using Microsoft.Data.Sqlite;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    /// <summary>
    /// Загрузка статистики использования компьютера
    /// </summary>
    public class ComputerUsageStatistics : UsageStatistics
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
            UsagePeriods = UsagePeriod.LoadComputerUsage(userId, from, to, connectionFactory);
        }
    }
}
