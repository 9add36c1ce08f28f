/*
 * Checks the rules shared by all loaders, through two tables keyed by name. Loaders wraps every
 * loader in one delegate shape so that a single theory can run them all. Sequences holds the lazy
 * enumerables that the events and statistics read. Count reduces any loader result to one number
 * so that bound tests can compare results. Most tests build a small database with ReportDatabase
 * helpers and assert bounds, argument checks, clipping of usage to the period, splitting of
 * category masks, re-running of queries and closing of connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics;
using Xunit;
using static DataAccess.Tests.ReportDatabase;

namespace DataAccess.Tests
{
    /// <summary>
    /// The rules that the loaders rest on: argument checks, filters, time conversion, clipping,
    /// category masks and the lazy results.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// One shape for every loader. The static Load methods fit it directly because each returns
        /// a reference type.
        /// </summary>
        private delegate object Loader(string user, DateTime from, DateTime to, Func<SqliteConnection> connectionFactory);

        /// <summary>
        /// Usage statistics are filled on an instance rather than returned, so this runs
        /// LoadStatistics and returns the instance to fit the Loader shape.
        /// </summary>
        private static T Loaded<T>(T stats, string user, DateTime from, DateTime to, Func<SqliteConnection> factory)
            where T : UsageStatistics
        {
            stats.LoadStatistics(user, from, to, factory);
            return stats;
        }

        private static readonly Dictionary<string, Loader> Loaders = new Dictionary<string, Loader>
        {
            ["terminated"] = AppControlAppFinishEvent.LoadTerminated,
            ["blocked starts"] = AppControlAppStartEvent.LoadBlocked,
            ["downloads"] = FileDownloadEvent.LoadBlocked,
            ["personal info"] = PersonalInfoControlEvent.Load,
            ["websites"] = WebsiteEvent.LoadBlocked,
            ["applications"] = ApplicationControlStatistics.Load,
            ["computer"] = (u, f, t, c) => Loaded(new ComputerUsageStatistics(), u, f, t, c),
            ["internet"] = (u, f, t, c) => Loaded(new InternetUsageStatistics(), u, f, t, c),
            ["download count"] = FileDownloadStatistics.Load,
            ["personal info count"] = PersonalInfoControlStatistics.Load,
            ["website statistics"] = WebsiteControlStatistics.Load,
        };

        /// <summary>The lazy sequences that the loaders hand out, among them those behind the statistics.</summary>
        private static readonly Dictionary<string, Func<Func<SqliteConnection>, IEnumerable<object>>> Sequences =
            new Dictionary<string, Func<Func<SqliteConnection>, IEnumerable<object>>>
            {
                ["terminated"] = c => AppControlAppFinishEvent.LoadTerminated("alice", From, To, c),
                ["blocked starts"] = c => AppControlAppStartEvent.LoadBlocked("alice", From, To, c),
                ["downloads"] = c => FileDownloadEvent.LoadBlocked("alice", From, To, c),
                ["personal info"] = c => PersonalInfoControlEvent.Load("alice", From, To, c),
                ["websites"] = c => WebsiteEvent.LoadBlocked("alice", From, To, c),
                ["applications"] = c => ApplicationUsageStatistics.Load("alice", From, To, c),
                ["computer"] = c => UsagePeriod.LoadComputerUsage("alice", From, To, c),
                ["internet"] = c => UsagePeriod.LoadInternetUsage("alice", From, To, c),
                ["domains"] = c => WebsiteDomainStatistics.Load("alice", From, To, c),
                ["categories"] = c => WebsiteCategoryStatistics.Load("alice", From, To, c),
            };

        public static TheoryData<string> LoaderNames => new TheoryData<string>(Loaders.Keys);

        public static TheoryData<string> SequenceNames => new TheoryData<string>(Sequences.Keys);

        /// <summary>
        /// Sequences are matched first. Each statistics type maps to its own count, and an unknown
        /// result type throws so that a newly added loader fails loudly.
        /// </summary>
        private static long Count(object result) => result switch
        {
            IEnumerable<object> items => items.Count(),
            ApplicationControlStatistics stats => stats.Applications.Count(),
            UsageStatistics stats => stats.UsagePeriods.Count(),
            FileDownloadStatistics stats => stats.Blocked,
            PersonalInfoControlStatistics stats => stats.Count,
            WebsiteControlStatistics stats => stats.TotalCount,
            _ => throw new ArgumentException(result.GetType().Name)
        };

        [Theory]
        [MemberData(nameof(LoaderNames))]
        public void ArgumentsAreCheckedAtTheCall(string name)
        {
            var load = Loaders[name];
            // This factory throws if it is ever invoked. Assert.Throws never enumerates the
            // result, so every exception must come from the call itself, before any connection is
            // requested.
            Func<SqliteConnection> unused = () => throw new InvalidOperationException("no query may run");
            // A date this early cannot be stored as a file time, so it must be rejected as either
            // bound.
            var early = new DateTime(1600, 12, 31);

            Assert.Throws<ArgumentNullException>(() => load("alice", From, To, null));
            Assert.Throws<ArgumentException>(() => load("", From, To, unused));
            Assert.Throws<ArgumentOutOfRangeException>(() => load("alice", early, To, unused));
            Assert.Throws<ArgumentOutOfRangeException>(() => load("alice", From, early, unused));
        }

        [Theory]
        [MemberData(nameof(LoaderNames))]
        public void MinValueAsFromMeansNoLowerBound(string name)
        {
            using var db = WithSampleRows();
            // With From as the lower bound, alice's rows from 2000 are left out. With
            // DateTime.MinValue they count, so every loader must report strictly more.
            var inPeriod = Count(Loaders[name]("alice", From, To, db.Connect));
            var sinceEver = Count(Loaders[name]("alice", DateTime.MinValue, To, db.Connect));
            Assert.True(sinceEver > inPeriod, $"{sinceEver} since ever, {inPeriod} in the period");
        }

        public static TheoryData<string> EventKinds => new TheoryData<string>
            { "terminated", "blocked starts", "downloads", "personal info", "websites" };

        [Theory]
        [MemberData(nameof(EventKinds))]
        public void EventQueriesLeaveOutBothBoundsAndUnblockedActions(string kind)
        {
            using var db = new ReportDatabase();
            // The highest action that does not count as blocked; personal information has none.
            var (allowed, add, counts) = kind switch
            {
                "terminated" => (2L, (Action<long, DateTime>)((a, t) => db.AddFinishEvent("alice", a, t)), new[] { "terminated" }),
                "blocked starts" => (2L, (a, t) => db.AddStartEvent("alice", a, t), new[] { "blocked starts" }),
                "downloads" => (0L, (a, t) => db.AddDownloadEvent("alice", a, t), new[] { "downloads", "download count" }),
                "personal info" => (-1L, (_, t) => db.AddPersonalInfoEvent("alice", t), new[] { "personal info", "personal info count" }),
                _ => (2L, (Action<long, DateTime>)((a, t) => db.AddWebsiteEvent("alice", a, t)), new[] { "websites" }),
            };
            // Four rows are written: at From exactly, at To exactly, one tick after From, and one
            // tick before To with the allowed action. A file time keeps single ticks. Only the row
            // one tick after From should count, because both bounds are exclusive and the last row
            // is not blocked. Personal information has no action filter, so its row one tick
            // before To counts as well, giving 2.
            add(allowed + 1, From);
            add(allowed + 1, To);
            add(allowed + 1, From.AddTicks(1));
            add(allowed, To.AddTicks(-1));

            foreach (var name in counts)
                Assert.Equal(allowed < 0 ? 2 : 1, Count(Loaders[name]("alice", From, To, db.Connect)));
        }

        [Fact]
        public void WebsiteStatisticsTakeTheStartOfThePeriodButNotItsEnd()
        {
            using var db = new ReportDatabase();
            // Statistics rows use a half-open period: the row at From counts and the row at To
            // does not. The total is therefore 1, not 11.
            db.AddWebsiteStatistics("alice", From, "first.example", 1, 1, 0);
            db.AddWebsiteStatistics("alice", To, "after.example", 1, 10, 0);

            var stats = WebsiteControlStatistics.Load("alice", From, To, db.Connect);
            Assert.Equal(1u, stats.TotalCount);
            Assert.Equal("first.example", Assert.Single(stats.Domains).Domain);
            Assert.Equal(1u, Assert.Single(stats.Categories).AllowedCount);
        }

        [Fact]
        public void StoredTimesOutOfRangeComeBackAsMinValue()
        {
            using var db = new ReportDatabase();
            // The raw times 0, -1 and -5 are stored directly, bypassing the DateTime conversion in
            // Insert; the test expects each to read back as DateTime.MinValue.
            db.InsertEvent(FinishTable, At(5), 6, "alice", "dev-1", 42, "game.exe", "game.exe", 0, -1);
            db.InsertEvent(StartTable, At(5), 3, "alice", "dev-1", 0, 43, "chat.exe", "chat.exe");
            db.Insert(ComputerUsageTable, "dev-1", "alice", -5L, At(5), At(5), 1);

            var finished = Assert.Single(AppControlAppFinishEvent.LoadTerminated("alice", From, To, db.Connect));
            Assert.Equal((DateTime.MinValue, DateTime.MinValue), (finished.StartTime, finished.StopTime));
            Assert.Equal(DateTime.MinValue, Assert.Single(AppControlAppStartEvent.LoadBlocked("alice", From, To, db.Connect)).StartTime);
            // Loading from MinValue keeps the row's MinValue start from being clipped to From.
            var period = Assert.Single(UsagePeriod.LoadComputerUsage("alice", DateTime.MinValue, To, db.Connect));
            Assert.Equal((DateTime.MinValue, At(5)), (period.StartTime, period.StopTime));
        }

        private static void AddClippedRows(ReportDatabase db, string table)
        {
            // The early row straddles From. The open row has no stop and last worked three hours
            // after From. The late row straddles To. The fourth row is marked invalid. The app
            // names matter only for the application table.
            db.AddUsage(table, "alice", From.AddHours(-1), From.AddHours(1), From.AddHours(1), appName: "early");
            db.AddUsage(table, "alice", From.AddHours(2), null, From.AddHours(3), appName: "open");
            db.AddUsage(table, "alice", To.AddHours(-1), To.AddHours(1), To.AddHours(1), appName: "late");
            db.AddUsage(table, "alice", From.AddHours(4), From.AddHours(8), From.AddHours(8), isValid: 0);
        }

        [Theory]
        [InlineData(ComputerUsageTable)]
        [InlineData(InternetUsageTable)]
        public void UsagePeriodsAreClippedToThePeriod(string table)
        {
            using var db = new ReportDatabase();
            AddClippedRows(db, table);

            var stats = (UsageStatistics)Loaders[table == ComputerUsageTable ? "computer" : "internet"]("alice", From, To, db.Connect);
            // The expected periods are: late clipped to end at To, open ending at its last-work
            // time, and early clipped to start at From, in that order. Each is one hour, giving 3
            // hours in total; the invalid 4-hour row would have made 7.
            Assert.Equal(
                new[] { (To.AddHours(-1), To), (From.AddHours(2), From.AddHours(3)), (From, From.AddHours(1)) },
                stats.UsagePeriods.Select(p => (p.StartTime, p.StopTime)));
            Assert.Equal(TimeSpan.FromHours(3), stats.UsageTime);
        }

        [Fact]
        public void ApplicationUsageIsClippedToThePeriod()
        {
            using var db = new ReportDatabase();
            AddClippedRows(db, ApplicationUsageTable);

            var stats = ApplicationControlStatistics.Load("alice", From, To, db.Connect);
            // The names are sorted because the test does not fix the loader's order. The invalid
            // row, named editor by default, must not appear.
            Assert.Equal(new[] { "early", "late", "open" }, stats.Applications.Select(a => a.AppName).OrderBy(n => n));
            Assert.All(stats.Applications, a => Assert.Equal(TimeSpan.FromHours(1), a.Duration));
            Assert.Equal(TimeSpan.FromHours(3), stats.Duration);
        }

        [Fact]
        public void CategoryMasksCountForEverySetBitAndUnknownOnlyForNone()
        {
            using var db = new ReportDatabase();
            // Mask 0 counts only toward Unknown. Bits 0 and 10 give Porno and SocialNets 2 blocked
            // each. The c row adds 4 allowed to SocialNets, making 4 and 2. Bit 45 gives
            // SexuallyExplicit 8 allowed.
            db.AddWebsiteStatistics("alice", At(2), "a.example", 0, 1, 0);
            db.AddWebsiteStatistics("alice", At(2), "b.example", 1L << 0 | 1L << 10, 0, 2);
            db.AddWebsiteStatistics("alice", At(3), "c.example", 1L << 10, 4, 0);
            db.AddWebsiteStatistics("alice", At(3), "d.example", 1L << 45, 8, 0);

            Assert.Equal(
                new[]
                {
                    (WebsiteCategory.Unknown, 1u, 0u),
                    (WebsiteCategory.Porno, 0u, 2u),
                    (WebsiteCategory.SocialNets, 4u, 2u),
                    (WebsiteCategory.SexuallyExplicit, 8u, 0u)
                },
                WebsiteCategoryStatistics.Load("alice", From, To, db.Connect)
                    .Select(c => (c.Category, c.AllowedCount, c.BlockedCount)).OrderBy(c => c.Category));
        }

        [Theory]
        [MemberData(nameof(SequenceNames))]
        public void EachEnumerationRunsTheQueryAgain(string name)
        {
            using var db = WithSampleRows();
            // Building the sequence asks for no connection; each enumeration calls the factory
            // once and returns the same count.
            var rows = Sequences[name](db.Connect);
            Assert.Empty(db.Connections);

            var first = rows.Count();
            Assert.NotEqual(0, first);
            Assert.Equal(first, rows.Count());
            Assert.Equal(2, db.Connections.Count);
        }

        [Theory]
        [MemberData(nameof(SequenceNames))]
        public void DisposingAnEnumeratorPartWayClosesItsConnection(string name)
        {
            using var db = WithSampleRows();
            // After one MoveNext exactly one connection is open. Disposing the enumerator before
            // the end must close it.
            using (var rows = Sequences[name](db.Connect).GetEnumerator())
            {
                Assert.True(rows.MoveNext());
                Assert.Equal(ConnectionState.Open, db.Connections.Single().State);
            }

            Assert.Equal(ConnectionState.Closed, db.Connections.Single().State);
        }

        [Fact]
        public void TotalCountOverflowsPastTheLargestCount()
        {
            using var db = new ReportDatabase();
            // The sum uint.MaxValue plus 1 does not fit in a uint. Load succeeds, and the
            // OverflowException comes only when TotalCount is read.
            db.AddWebsiteStatistics("alice", At(2), "a.example", 0, uint.MaxValue, 1);

            var stats = WebsiteControlStatistics.Load("alice", From, To, db.Connect);
            Assert.Throws<OverflowException>(() => stats.TotalCount);
        }
    }
}
