/*
 * Loads application-start records for one user from a SQLite database and turns each row into an
 * event object. LoadBlocked validates its arguments and converts the time window to FILETIME ticks
 * eagerly, then returns LoadBlockedCore. That lazy iterator opens the connection, queries the
 * start-event table joined to TaskEvent and yields one event per row during enumeration.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using NorveVia.UI.Framework.Guards;
using NorveVia.UI.Platform.Reports.DataAccess;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl;

[PublicAPI]
public class AppControlAppStartEvent : Event
{
	public AppControlStartAction Action { get; }

	public long AppId { get; }

	public string AppName { get; }

	public string AppPath { get; }

	public DateTime StartTime { get; }

	public string UserName { get; }

	public string Uuid { get; }

	/// <summary>
	/// Constructor
	/// </summary>
	public AppControlAppStartEvent(
		DateTime startTime,
		string appPath,
		string appName,
		long appId,
		string userName,
		string uuid,
		AppControlStartAction action,
		Severity severity,
		long tableId,
		long id,
		DateTime timestamp,
		long taskEventId)
		: base(taskEventId, timestamp, id, tableId, severity)
	{
		StartTime = startTime;
		AppPath = appPath;
		AppName = appName;
		AppId = appId;
		UserName = userName;
		Uuid = uuid;
		Action = action;
	}

	/// <summary>
	/// Validation and conversion run here, not in the iterator, so bad arguments throw at the call
	/// instead of on the first MoveNext.
	/// </summary>
	public static IEnumerable<AppControlAppStartEvent> LoadBlocked(
		string userId,
		DateTime from,
		DateTime to,
		Func<SqliteConnection> connectionFactory)
	{
		Guard.ArgumentIsNotNull(connectionFactory);
		Guard.ArgumentIsNotNullOrEmpty(userId);

		// A from of MinValue becomes 0, and any other date earlier than FILETIME zero throws,
		// since ToFileTime cannot represent it.
		var fromTicks = from == DateTime.MinValue
			? 0
			: from >= DateTime.FromFileTime(0)
				? from.ToFileTime()
				: throw new ArgumentOutOfRangeException(nameof(from), from.ToString("u"), "Requested time is out of range");
		var toTicks = to == DateTime.MinValue
			? 0
			: to >= DateTime.FromFileTime(0)
				? to.ToFileTime()
				: throw new ArgumentOutOfRangeException(nameof(to), to.ToString("u"), "Requested time is out of range");

		return LoadBlockedCore(userId, fromTicks, toTicks, connectionFactory);
	}

	private static IEnumerable<AppControlAppStartEvent> LoadBlockedCore(
		string userId,
		long fromTicks,
		long toTicks,
		Func<SqliteConnection> connectionFactory)
	{
		// The connection is opened only once enumeration begins. It is disposed with the command
		// and reader when the loop finishes or the enumerator is disposed early.
		using var connection = connectionFactory();

		connection.Open();

		// The timestamp bounds are exclusive on both ends. Because of SELECT *, the positional
		// reads below break if either table's column order changes.
		using var querycmd = new SqliteCommand(@"SELECT *
                                  FROM ParentalControlApplicationControlAppStartEvent AS tbl
                                  INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id
                                  WHERE evt.timestamp > @from AND evt.timestamp < @to
                                    AND tbl.userName = @userName
                                    AND tbl.action > 2", connection);

		// Binding is by name, so the order in which the parameters are added does not matter.
		var p1 = querycmd.CreateParameter();
		p1.ParameterName = "@userName";
		querycmd.Parameters.Add(p1);
		p1.Value = userId;

		var p2 = querycmd.CreateParameter();
		p2.ParameterName = "@to";
		querycmd.Parameters.Add(p2);
		p2.Value = toTicks;

		var p3 = querycmd.CreateParameter();
		p3.ParameterName = "@from";
		querycmd.Parameters.Add(p3);
		p3.Value = fromTicks;

		using var reader = querycmd.ExecuteReader();
		while (reader.Read())
		{
			// This table's layout differs from the finish-event one: start time is at 4 and the
			// application fields are at 5 to 7, while indexes 8 to 11 feed the base event.
			var startTime = reader.GetInt64(4);
			var appPath = reader.GetString(7);
			var appName = reader.GetString(6);
			var appId = reader.GetInt64(5);
			var userName = reader.GetString(2);
			var uuid = reader.GetString(3);
			// Unchecked enum casts accept any stored integer, including codes with no named
			// member.
			AppControlStartAction action = (AppControlStartAction)reader.GetInt64(1);
			Severity severity = (Severity)reader.GetInt64(10);
			var tableId = reader.GetInt64(9);
			var id = reader.GetInt64(8);
			var timestamp = reader.GetInt64(11);
			yield return new AppControlAppStartEvent(
				startTime.FromFileTimeUtcWithCheck()
				, appPath, appName, appId, userName, uuid, action, severity, tableId, id
				, timestamp.FromFileTimeUtcWithCheck()
				,
				reader.GetInt64(0)
			);
		}
	}
}
