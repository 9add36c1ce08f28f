/*
 * Loads application-finish records for one user from a SQLite database and turns each row into an
 * immutable event. LoadTerminated validates its arguments and converts the time window to FILETIME
 * ticks at call time, then hands off to LoadTerminatedCore. That method is a lazy iterator: it
 * opens the connection, runs a parameterized join against the task-event table and yields one
 * event per row as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using NorveVia.UI.Framework.Guards;
using NorveVia.UI.Platform.Reports.DataAccess;
using Microsoft.Data.Sqlite;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl;

/// <summary>
/// Instances are created only by LoadTerminatedCore through the private constructor, and every
/// property is get-only, so an event cannot change after it is read.
/// </summary>
public sealed class AppControlAppFinishEvent : Event
{
	public AppControlEndAction Action { get; }

	public long AppId { get; }

	public string AppName { get; }

	public string AppPath { get; }

	public DateTime StartTime { get; }

	public DateTime StopTime { get; }

	public string Uuid { get; }

	private AppControlAppFinishEvent(
		DateTime stopTime,
		DateTime startTime,
		string appPath,
		string appName,
		long appId,
		string userName,
		string uuid,
		AppControlEndAction action,
		Severity severity,
		long tableId,
		long id,
		DateTime timestamp,
		long taskEventId)
		: base(taskEventId, timestamp, id, tableId, severity)
	{
		StopTime = stopTime;
		StartTime = startTime;
		AppPath = appPath;
		AppName = appName;
		AppId = appId;
		Uuid = uuid;
		Action = action;
	}

	/// <summary>
	/// Argument checks and tick conversion sit here, outside the iterator, so a null factory, empty
	/// user id or out-of-range date throws at the call and not on first enumeration.
	/// </summary>
	public static IEnumerable<AppControlAppFinishEvent> LoadTerminated(
		string userId,
		DateTime from,
		DateTime to,
		Func<SqliteConnection> connectionFactory)
	{
		Guard.ArgumentIsNotNull(connectionFactory);
		Guard.ArgumentIsNotNullOrEmpty(userId);

		// MinValue maps to 0 as an open lower bound. Any other date before FILETIME zero throws
		// because it has no FILETIME form. Other values go through ToFileTime, which converts to
		// UTC before counting ticks.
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

		return LoadTerminatedCore(userId, fromTicks, toTicks, connectionFactory);
	}

	private static IEnumerable<AppControlAppFinishEvent> LoadTerminatedCore(
		string userId,
		long fromTicks,
		long toTicks,
		Func<SqliteConnection> connectionFactory)
	{
		// Nothing here runs until enumeration starts. The connection, command and reader stay open
		// until the loop ends or the enumerator is disposed.
		using var connection = connectionFactory();

		connection.Open();

		// Both bounds are exclusive, so an event stamped exactly at from or to is left out. SELECT
		// * makes the reader's column indexes depend on both tables' column order.
		using var querycmd = new SqliteCommand(@"SELECT *
                                  FROM ParentalControlApplicationControlAppFinishEvent AS tbl
                                  INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id
                                  WHERE evt.timestamp > @from AND evt.timestamp < @to
                                    AND tbl.userName = @userName
                                    AND tbl.action > 2", connection);

		// Parameters are matched by name, so the order they are added in does not matter. Each
		// Value is set after Add on the same object.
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
			// Columns are read by position. Indexes 9 to 12 feed the base event fields, and index
			// 0 supplies the task-event id passed last.
			var stopTime = reader.GetInt64(8);
			var startTime = reader.GetInt64(7);
			var appPath = reader.GetString(6);
			var appName = reader.GetString(5);
			var appId = reader.GetInt64(4);
			var userName = reader.GetString(2);
			var uuid = reader.GetString(3);
			// Enum casts are unchecked, so a stored code with no named member still yields a
			// value.
			AppControlEndAction action = (AppControlEndAction)reader.GetInt64(1);
			Severity severity = (Severity)reader.GetInt64(11);
			var tableId = reader.GetInt64(10);
			var id = reader.GetInt64(9);
			var timestamp = reader.GetInt64(12);
			// FromFileTimeUtcWithCheck turns stored times outside 1 to DateTime.MaxValue.Ticks into
			// DateTime.MinValue instead of throwing.
			yield return new AppControlAppFinishEvent(
				stopTime.FromFileTimeUtcWithCheck()
				, startTime.FromFileTimeUtcWithCheck()
				, appPath, appName, appId, userName, uuid, action, severity, tableId, id
				, timestamp.FromFileTimeUtcWithCheck()
				,
				reader.GetInt64(0)
			);
		}
	}
}
