/*
 * Holds a set of usage periods and keeps their total duration in step with them, for subclasses
 * that fill the periods from a database in LoadStatistics. UsageTime changes only when
 * UsagePeriods is assigned. Each assignment also writes every period to the Reporting trace.
 */
namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NorveVia.UI.Framework.Extensions.Enumerables;
    using NorveVia.UI.Framework.Log;

    public abstract class UsageStatistics
    {
        /// <summary>
        /// Load statistics for user from database
        /// </summary>
        /// <param name="userId">User Account</param>
        /// <param name="from">Start time</param>
        /// <param name="to">End time</param>
        public abstract void LoadStatistics(string userId, DateTime from, DateTime to, Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory);

        /// <summary>
        /// Usage Time
        /// </summary>
        public TimeSpan UsageTime { get; private set; }

        /// <summary>
        /// Usage Periods
        /// </summary>
        private IEnumerable<UsagePeriod> _usagePeriods = new List<UsagePeriod>();

        public IEnumerable<UsagePeriod> UsagePeriods
        {
            get => _usagePeriods;
            set
            {
                _usagePeriods = value;
                // Sums the durations starting from TimeSpan.Zero, so an empty sequence gives zero;
                // periods of 30 and 45 minutes give a UsageTime of 1:15:00.
                UsageTime = _usagePeriods.Aggregate(
                    TimeSpan.Zero, 
                    (span, period) => span + period.Duration
                );

                var tracer = ComponentTracer.Get("Reporting");
                tracer.TraceInformation("Internet Usage Statistics updated");
                // The assigned sequence is enumerated a second time here, after the sum above.
                _usagePeriods.ForEach(period => tracer.TraceInformation(
                    $"Period: from {period.StartTime} - to {period.StopTime} (Duration: {period.Duration})"
                ));
            }
        }
    }
}
