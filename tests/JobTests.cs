/*
 * Checks each loader's output field by field. Each test builds the sample database from
 * ReportDatabase.WithSampleRows and loads alice's data for From to To, with db.Connect as the
 * factory. It then compares the one result with the values that the insert helpers wrote. Times in
 * the assertions follow from the sample event time of 11:00 on day 5 and the offsets the helpers
 * apply. AssertTaskEvent covers the fields that come from the joined TaskEvent row.
 */
using System;
using System.Linq;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics;
using NorveVia.UI.Platform.Reports.DataAccess;
using Xunit;
using static DataAccess.Tests.ReportDatabase;

namespace DataAccess.Tests
{
    /// <summary>
    /// One test a loader, on the sample rows: alice's row in the period comes back whole, while
    /// her row from 2000 and bob's rows are left out.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// InsertEvent gives the TaskEvent row and the event row the same id, and always writes
        /// tableId 7 and severity 2, so these three checks hold for every event kind.
        /// </summary>
        private static void AssertTaskEvent(Event e, DateTime timestamp)
        {
            Assert.Equal(timestamp, e.Timestamp);
            Assert.Equal(e.Id, e.TaskEventId);
            Assert.Equal((7L, (Severity)2), (e.TableId, e.Severity));
        }

        [Fact]
        public void LoadTerminatedReadsTheTerminatedPrograms()
        {
            using var db = WithSampleRows();
            var e = Assert.Single(AppControlAppFinishEvent.LoadTerminated("alice", From, To, db.Connect));
            Assert.Equal(("game.exe", @"C:\Games\game.exe", 42L, "dev-1"), (e.AppName, e.AppPath, e.AppId, e.Uuid));
            // AddFinishEvent stores the start an hour before the event and the stop ten minutes
            // before it: 11:00 gives 10:00 and 10:50.
            Assert.Equal((At(5, 10), At(5, 10, 50)), (e.StartTime, e.StopTime));
            // The sample rows store finish action 6, which the test expects to read back as
            // TerminatedBlackList.
            Assert.Equal(AppControlEndAction.TerminatedBlackList, e.Action);
            AssertTaskEvent(e, At(5, 11));
        }

        [Fact]
        public void LoadBlockedReadsTheBlockedProgramStarts()
        {
            using var db = WithSampleRows();
            var e = Assert.Single(AppControlAppStartEvent.LoadBlocked("alice", From, To, db.Connect));
            Assert.Equal(("chat.exe", @"C:\Chat\chat.exe", 43L, "dev-1", "alice"),
                (e.AppName, e.AppPath, e.AppId, e.Uuid, e.UserName));
            // AddStartEvent stores the start one minute before the event: 11:00 gives 10:59.
            Assert.Equal(At(5, 10, 59), e.StartTime);
            Assert.Equal(AppControlStartAction.BlockedBlackList, e.Action);
            AssertTaskEvent(e, At(5, 11));
        }

        [Fact]
        public void LoadBlockedReadsTheBlockedDownloads()
        {
            using var db = WithSampleRows();
            var e = Assert.Single(FileDownloadEvent.LoadBlocked("alice", From, To, db.Connect));
            Assert.Equal(("http://files.example/setup.exe", "files.example", "exe", "setup.exe", "alice"),
                (e.Url, e.Domain, e.Extension, e.FileName, e.UserName));
            Assert.Equal((FileContentCategory.Application, DownloadAction.BlockedByCategory), (e.ContentCategory, e.Action));
            AssertTaskEvent(e, At(5, 11));
        }

        [Fact]
        public void LoadReadsThePersonalInformationEvents()
        {
            using var db = WithSampleRows();
            var e = Assert.Single(PersonalInfoControlEvent.Load("alice", From, To, db.Connect));
            Assert.Equal(("stranger@mail.example", "555-0100", "phone", "alice"),
                (e.Recipient, e.PersonalInfo, e.Keyword, e.UserName));
            Assert.Equal(MessageProtocol.SMTP, e.Protocol);
            AssertTaskEvent(e, At(5, 11));
        }

        [Fact]
        public void LoadBlockedReadsTheBlockedWebsites()
        {
            using var db = WithSampleRows();
            var e = Assert.Single(WebsiteEvent.LoadBlocked("alice", From, To, db.Connect));
            // The event keeps the raw category mask; 1L << 6 as written by AddWebsiteEvent reads
            // back as 64.
            Assert.Equal(("http://casino.example/", "casino.example", "alice", 64L),
                (e.Url, e.Domain, e.UserName, e.Categories));
            Assert.Equal(WebsiteAction.BlockedCategory, e.Action);
            AssertTaskEvent(e, At(5, 11));
        }

        [Fact]
        public void ApplicationStatisticsSumTheApplicationsUsage()
        {
            using var db = WithSampleRows();
            var stats = ApplicationControlStatistics.Load("alice", From, To, db.Connect);
            // The editor row runs from 9:00 to 11:00 on day 5, which is 2 hours, and the browser
            // row from 10:00 to 10:30 on day 3, which is 30 minutes; together they make 150
            // minutes. Each AppId is its name's length, 6 and 7.
            Assert.Equal(TimeSpan.FromMinutes(150), stats.Duration);
            Assert.Equal(
                new[]
                {
                    (6L, "editor", @"C:\editor.exe", "dev-1", TimeSpan.FromHours(2), 1UL),
                    (7L, "browser", @"C:\browser.exe", "dev-1", TimeSpan.FromMinutes(30), 1UL)
                },
                stats.Applications.Select(a => (a.AppId, a.AppName, a.AppPath, a.Uuid, a.Duration, a.StartCount)));
        }

        /// <summary>
        /// The computer row starts four hours before 11:00 and the internet row one hour before.
        /// The internet row has no stop, and the test expects it to end at its last-work time,
        /// 11:00. UsageTime is therefore 4 hours and 1 hour.
        /// </summary>
        [Theory]
        [InlineData(typeof(ComputerUsageStatistics), 7)]
        [InlineData(typeof(InternetUsageStatistics), 10)]
        public void UsageStatisticsLoadTheSessions(Type type, int startHour)
        {
            using var db = WithSampleRows();
            var stats = (UsageStatistics)Activator.CreateInstance(type);
            stats.LoadStatistics("alice", From, To, db.Connect);
            var period = Assert.Single(stats.UsagePeriods);
            Assert.Equal(("dev-1", At(5, startHour), At(5, 11)), (period.Uuid, period.StartTime, period.StopTime));
            Assert.Equal(TimeSpan.FromHours(11 - startHour), stats.UsageTime);
        }

        [Fact]
        public void FileDownloadStatisticsCountTheBlockedDownloads()
        {
            using var db = WithSampleRows();
            // A second blocked download in the period raises alice's count to 2; her row from 2000
            // and bob's rows still do not count.
            db.AddDownloadEvent("alice", 1, At(6));
            Assert.Equal(2u, FileDownloadStatistics.Load("alice", From, To, db.Connect).Blocked);
        }

        [Fact]
        public void PersonalInfoStatisticsCountTheEvents()
        {
            using var db = WithSampleRows();
            db.AddPersonalInfoEvent("alice", At(6));
            Assert.Equal(2u, PersonalInfoControlStatistics.Load("alice", From, To, db.Connect).Count);
        }

        [Fact]
        public void WebsiteStatisticsTotalTheRequestsPerDomainAndCategory()
        {
            using var db = WithSampleRows();
            var stats = WebsiteControlStatistics.Load("alice", From, To, db.Connect);
            // News gives 5 allowed and 1 denied, casino gives 0 and 3: allowed 5, denied 4, total
            // 9. Domains sum allowed and blocked, 6 and 3, and the test expects news first.
            Assert.Equal((5u, 4u, 9u), (stats.TotalAllowedCount, stats.TotalDeniedCount, stats.TotalCount));
            Assert.Equal(new[] { ("news.example", 6u), ("casino.example", 3u) },
                stats.Domains.Select(d => (d.Domain, d.VisitCount)));
            // The news mask has two bits, and each matching category receives the row's full
            // counts, so SocialNets and News both show 5 and 1. The results are sorted by category
            // because the test does not fix their order.
            Assert.Equal(
                new[]
                {
                    (WebsiteCategory.Gambling, 0u, 3u),
                    (WebsiteCategory.SocialNets, 5u, 1u),
                    (WebsiteCategory.News, 5u, 1u)
                },
                stats.Categories.Select(c => (c.Category, c.AllowedCount, c.BlockedCount)).OrderBy(c => c.Category));
        }

        [Fact]
        public void ModuleNamesItsAssemblyAndRegistersNothing()
        {
            // The module must report the assembly that holds the loaders and must add no
            // registrations.
            NorveVia.UI.Framework.IoC.Modularity.Module module = new evvivo.draveza.ui.reports.dataaccess.IoC.Module();
            Assert.Equal(typeof(WebsiteEvent).Assembly.GetName().Name, module.AssemblyName);
            Assert.Empty(module.GetRegistrations());
        }
    }
}
