/*
 * Gives each test a private SQLite database that lives in memory and is laid out by Schema.sql.
 * The database is named with a fresh Guid, and _keeper holds it open while each loader opens and
 * closes its own connection from Connect. The insert helpers write rows through _keeper by column
 * position and store DateTime values as file times. InsertEvent pairs every event row with a
 * TaskEvent row under the same id. WithSampleRows builds the shared fixture that JobTests and
 * RuleTests read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DataAccess.Tests
{
    /// <summary>
    /// A shared in-memory database laid out by src/Schema.sql, kept open for one test. Connect is
    /// the factory handed to the loaders; it records every connection it makes.
    /// </summary>
    internal sealed class ReportDatabase : IDisposable
    {
        /// <summary>
        /// Insert puts these names straight into the SQL text and fills columns by position, so
        /// they must match the tables in Schema.sql.
        /// </summary>
        public const string FinishTable = "ParentalControlApplicationControlAppFinishEvent";
        public const string StartTable = "ParentalControlApplicationControlAppStartEvent";
        public const string DownloadTable = "ParentalControlFileDownloadEvent";
        public const string PersonalInfoTable = "ParentalControlPersonalInfoControlEvent";
        public const string WebsiteTable = "ParentalControlWebSiteEvent";
        public const string WebsiteStatisticsTable = "ParentalControlWebsiteStatistics";
        public const string ApplicationUsageTable = "ParentalControlApplicationUsageStatistics";
        public const string ComputerUsageTable = "ParentalControlComputerUsageStatistics";
        public const string InternetUsageTable = "ParentalControlInternetUsageStatistics";

        /// <summary>
        /// From is 00:00 UTC on day 1 and To is 00:00 UTC on day 15 of the same month.
        /// </summary>
        public static readonly DateTime From = At(1);
        public static readonly DateTime To = At(15);

        /// <summary>
        /// The Guid keeps databases of concurrent tests apart. Cache=Shared lets every connection
        /// opened with this string reach the same in-memory data.
        /// </summary>
        private readonly string _connectionString =
            $"Data Source=reports-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        /// <summary>
        /// A shared in-memory SQLite database is dropped when its last connection closes. This
        /// connection stays open for the test so that rows survive between loader calls.
        /// </summary>
        private readonly SqliteConnection _keeper;
        /// <summary>
        /// Event ids start at 1 in each database and grow by one with each InsertEvent.
        /// </summary>
        private long _nextEventId = 1;

        public ReportDatabase()
        {
            _keeper = new SqliteConnection(_connectionString);
            _keeper.Open();
            // The schema file is read by a relative path, so it is resolved against the current
            // directory.
            using var command = new SqliteCommand(File.ReadAllText("Schema.sql"), _keeper);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Every connection Connect handed out, in order. Tests use it to count queries and to
        /// check that a connection was closed.
        /// </summary>
        public List<SqliteConnection> Connections { get; } = new List<SqliteConnection>();

        /// <summary>A day of December 2026, in UTC.</summary>
        public static DateTime At(int day, int hour = 0, int minute = 0) =>
            new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the connection unopened; opening and disposing it is left to the loader.
        /// </summary>
        public SqliteConnection Connect()
        {
            var connection = new SqliteConnection(_connectionString);
            Connections.Add(connection);
            return connection;
        }

        /// <summary>Inserts a row; DateTime values are stored as file times, null as NULL.</summary>
        public void Insert(string table, params object[] values)
        {
            // Parameters are named @p0, @p1 and so on. With no column list, the values must match
            // the table's column count and order.
            var names = values.Select((_, i) => "@p" + i).ToArray();
            using var command = new SqliteCommand(
                $"INSERT INTO {table} VALUES ({string.Join(", ", names)})", _keeper);
            // A null becomes DBNull.Value and is stored as NULL. A DateTime becomes a file time,
            // counted in 100-nanosecond ticks. Any other value, such as a raw long like -5, is
            // passed unchanged.
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue(names[i], values[i] switch
                {
                    null => DBNull.Value,
                    DateTime time => time.ToFileTimeUtc(),
                    var value => value
                });
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts a TaskEvent row (tableId 7, severity 2) and the event row that refers to it.
        /// </summary>
        public void InsertEvent(string table, object timestamp, params object[] values)
        {
            // The increment happens after the read, so the first event gets id 1.
            var id = _nextEventId++;
            Insert("TaskEvent", id, 7, 2, timestamp);
            // The event row's first column refers to the TaskEvent id and is placed ahead of the
            // caller's values.
            Insert(table, new object[] { id }.Concat(values).ToArray());
        }

        /// <summary>
        /// The start is one hour and the stop ten minutes before the event time.
        /// </summary>
        public void AddFinishEvent(string user, long action, DateTime at) =>
            InsertEvent(FinishTable, at, action, user, "dev-1", 42, "game.exe", @"C:\Games\game.exe",
                at.AddHours(-1), at.AddMinutes(-10));

        public void AddStartEvent(string user, long action, DateTime at) =>
            InsertEvent(StartTable, at, action, user, "dev-1", at.AddMinutes(-1), 43, "chat.exe", @"C:\Chat\chat.exe");

        public void AddDownloadEvent(string user, long action, DateTime at) =>
            InsertEvent(DownloadTable, at, action, "http://files.example/setup.exe", "files.example", "exe",
                "setup.exe", user, 3);

        public void AddPersonalInfoEvent(string user, DateTime at) =>
            InsertEvent(PersonalInfoTable, at, user, "stranger@mail.example", "555-0100", "phone", 2);

        public void AddWebsiteEvent(string user, long action, DateTime at) =>
            InsertEvent(WebsiteTable, at, action, "http://casino.example/", "casino.example", user, 1L << 6);

        public void AddWebsiteStatistics(string user, DateTime interval, string domain, long categories,
            long allowed, long blocked) =>
            Insert(WebsiteStatisticsTable, interval, user, domain, categories, allowed, blocked);

        /// <summary>
        /// A usage row of the computer, internet or application table; an application's id is the
        /// length of its name.
        /// </summary>
        public void AddUsage(string table, string user, DateTime start, DateTime? stop, DateTime lastWork,
            int isValid = 1, string appName = "editor")
        {
            // The shared column tail is: device, user, start, stop, last work and valid flag.
            // Application rows put id, name and C:\ path ahead of it; "editor" gets id 6.
            var usage = new object[] { "dev-1", user, start, stop, lastWork, isValid };
            Insert(table, table == ApplicationUsageTable
                ? new object[] { (long)appName.Length, appName, @"C:\" + appName + ".exe" }.Concat(usage).ToArray()
                : usage);
        }

        /// <summary>
        /// A few rows in every table: alice's inside the period From to To and one of hers from
        /// 2000, and bob's inside the period.
        /// </summary>
        public static ReportDatabase WithSampleRows()
        {
            var db = new ReportDatabase();
            var old = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // The same rows are written three times. Only alice's set at 11:00 on day 5 falls in
            // alice's period; her set from 2000 and bob's set are there to be filtered out.
            foreach (var (user, day) in new[] { ("alice", At(5, 11)), ("alice", old), ("bob", At(5, 11)) })
            {
                db.AddFinishEvent(user, 6, day);
                db.AddStartEvent(user, 3, day);
                db.AddDownloadEvent(user, 1, day);
                db.AddPersonalInfoEvent(user, day);
                db.AddWebsiteEvent(user, 6, day);
                db.AddWebsiteStatistics(user, day, "casino.example", 1L << 6, 0, 3);
                db.AddUsage(ComputerUsageTable, user, day.AddHours(-4), day, day);
                db.AddUsage(InternetUsageTable, user, day.AddHours(-1), null, day);
                db.AddUsage(ApplicationUsageTable, user, day.AddHours(-2), day, day);
            }

            // An extra alice row carrying two category bits, with 5 allowed and 1 blocked, gives
            // the statistics a second domain.
            db.AddWebsiteStatistics("alice", At(10), "news.example", 1L << 36 | 1L << 10, 5, 1);
            // Thirty minutes of browser use on day 3 adds a second application to alice's
            // statistics.
            db.AddUsage(ApplicationUsageTable, "alice", At(3, 10), At(3, 10, 30), At(3, 10, 30), appName: "browser");
            return db;
        }

        /// <summary>
        /// Closing the keeper removes the in-memory database once the connections that loaders
        /// opened are closed as well.
        /// </summary>
        public void Dispose() => _keeper.Dispose();
    }
}
