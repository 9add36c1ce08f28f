/*
 * Loads a user's per-application usage statistics for a period and bundles them with their total
 * duration, the sum of every entry's Duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    public class ApplicationControlStatistics
    {
        public ApplicationControlStatistics
        (
            TimeSpan duration,
            IEnumerable<ApplicationUsageStatistics> applications
        )
        {
            Duration = duration;
            Applications = applications;
        }

        public TimeSpan Duration { get; }
        public IEnumerable<ApplicationUsageStatistics> Applications { get; }

        /// <summary>
        /// Arguments are checked before any query runs.
        /// </summary>
        public static ApplicationControlStatistics Load ( string userId
                                                        , DateTime from
                                                        , DateTime to
                                                        , Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory
                                                        )
        {
            Guard.ArgumentIsNotNull( connectionFactory );
            Guard.ArgumentIsNotNullOrEmpty( userId );

            // ToArray reads the results once, so summing them and storing them use the same items.
            var appStat = ApplicationUsageStatistics.Load(userId, from, to, connectionFactory)
                                                    .ToArray ( );

            // Aggregate starts from TimeSpan.Zero, so no applications gives a zero Duration;
            // entries of 20 and 40 minutes give 1 hour.
            return new ApplicationControlStatistics
                   (
                    appStat.Aggregate ( TimeSpan.Zero
                                      , ( total , next ) => total + next.Duration
                                      )
                  , appStat
                  );
        }
    }
}
