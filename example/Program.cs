/*
 * Reads a database file path, a user name and two dates from the command line, then passes one
 * connection factory over that file, with the same user and period, to every report loader. Each
 * result is printed under a heading through Print. The event lists and the domain and category
 * lists are enumerated only as Print walks them. The usage classes must have LoadStatistics called
 * before their periods and total time are read. An ArgumentException from any loader ends the run
 * with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl;
using NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics;

// Prints one user's reports for a period, as the report screens read them.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <database file> <user> <from> <to>");
    return 1;
}

var user = args[1];
// The dates are parsed with the invariant culture, so the same text gives the same date whatever
// the machine's culture.
var from = DateTime.Parse(args[2], CultureInfo.InvariantCulture);
var to = DateTime.Parse(args[3], CultureInfo.InvariantCulture);
// The loaders open and dispose of each connection themselves.
Func<SqliteConnection> connectionFactory = () => new SqliteConnection($"Data Source={args[0]}");

// The loaders check their arguments when called, so an empty user or a date too early to store
// throws here, as RuleTests shows, before any query runs.
try
{
    Print("Blocked program starts", AppControlAppStartEvent.LoadBlocked(user, from, to, connectionFactory)
        .Select(e => $"{e.Timestamp:u}  {e.AppName}  {e.AppPath}  {e.Action}"));
    Print("Terminated programs", AppControlAppFinishEvent.LoadTerminated(user, from, to, connectionFactory)
        .Select(e => $"{e.Timestamp:u}  {e.AppName}  {e.AppPath}  {e.Action}"));
    Print("Blocked downloads", FileDownloadEvent.LoadBlocked(user, from, to, connectionFactory)
        .Select(e => $"{e.Timestamp:u}  {e.FileName}  {e.Url}  {e.ContentCategory}  {e.Action}"));
    Print("Personal information", PersonalInfoControlEvent.Load(user, from, to, connectionFactory)
        .Select(e => $"{e.Timestamp:u}  {e.Protocol}  {e.Recipient}  {e.Keyword}  {e.PersonalInfo}"));
    Print("Blocked websites", WebsiteEvent.LoadBlocked(user, from, to, connectionFactory)
        .Select(e => $"{e.Timestamp:u}  {e.Url}  {e.Action}"));

    var applications = ApplicationControlStatistics.Load(user, from, to, connectionFactory);
    Print($"Application usage: {applications.Duration}", applications.Applications
        .Select(a => $"{a.AppName}  {a.Duration}  {a.StartCount} start(s)"));

    // Both usage kinds derive from UsageStatistics, so one loop fills each instance in place and
    // then reads the periods and total it now holds.
    foreach (var (heading, usage) in new (string, UsageStatistics)[]
             {
                 ("Computer usage", new ComputerUsageStatistics()),
                 ("Internet usage", new InternetUsageStatistics())
             })
    {
        usage.LoadStatistics(user, from, to, connectionFactory);
        Print($"{heading}: {usage.UsageTime}", usage.UsagePeriods.Select(p => $"{p.StartTime:u} - {p.StopTime:u}"));
    }

    Console.WriteLine();
    Console.WriteLine($"Blocked downloads: {FileDownloadStatistics.Load(user, from, to, connectionFactory).Blocked}");
    Console.WriteLine($"Personal information events: {PersonalInfoControlStatistics.Load(user, from, to, connectionFactory).Count}");

    var websites = WebsiteControlStatistics.Load(user, from, to, connectionFactory);
    Console.WriteLine($"Websites: {websites.TotalAllowedCount} allowed, {websites.TotalDeniedCount} denied, {websites.TotalCount} in all");
    Print("Domains", websites.Domains.Select(d => $"{d.Domain}  {d.VisitCount} visit(s)"));
    Print("Categories", websites.Categories.Select(c => $"{c.Category}  {c.AllowedCount} allowed, {c.BlockedCount} blocked"));
    return 0;
}
catch (ArgumentException ex)
{
    // ReplaceLineEndings keeps a multi-line exception message on a single line of error output.
    Console.Error.WriteLine(ex.Message.ReplaceLineEndings(" "));
    return 1;
}

// Writes a blank line, the heading, and each line indented by two spaces; an empty sequence prints
// the heading alone.
static void Print(string heading, IEnumerable<string> lines)
{
    Console.WriteLine();
    Console.WriteLine(heading);
    foreach (var line in lines)
        Console.WriteLine("  " + line);
}
