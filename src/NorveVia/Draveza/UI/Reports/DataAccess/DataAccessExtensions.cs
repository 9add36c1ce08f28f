using System;
using System.Data;
using System.Data.Common;
using System.Text;
using JetBrains.Annotations;

namespace NorveVia.Draveza.UI.Reports.DataAccess;

/// <summary>
/// Extensions for dataaccess logic.
/// </summary>
internal static class DataAccessExtensions
{
	/// <summary>
	/// Converts a <see cref="DateTime"/> object to its 64-bit FILETIME and checks that the converted value is in the allowed range.
	/// </summary>
	public static long ToFileTimeWithCheck([NotNull] this DateTime dateTime)
	{
		// DateTime.MinValue is the "no bound" sentinel and maps to file time 0 instead of
		// throwing.
		if (dateTime == DateTime.MinValue) return 0;
		// Dates before the file-time epoch cannot be represented as a non-negative FILETIME, so
		// they are rejected below; ToFileTime converts local time to UTC first.
		if (dateTime >= DateTime.FromFileTime(0)) return dateTime.ToFileTime();

		throw new ArgumentOutOfRangeException(nameof(dateTime), dateTime.ToString("u"),
			"Requested time is out of range");
	}

	/// <summary>
	/// Converts the specified Windows file time to an equivalent UTC time and checks that the converted value is in the allowed range.
	/// </summary>
	public static DateTime FromFileTimeUtcWithCheck(this long fileTimeUtc) =>
		fileTimeUtc > 0 && fileTimeUtc < DateTime.MaxValue.Ticks ? DateTime.FromFileTimeUtc(fileTimeUtc) : DateTime.MinValue;

	/// <summary>
	/// Gets the SQL command string with injected parameters
	/// </summary>
	/// <param name="command">The command</param>
	[NotNull]
	public static string GetSql([NotNull] this IDbCommand command)
	{
		// Returns a placeholder rather than throwing so the result can always be logged.
		if (string.IsNullOrWhiteSpace(command.CommandText))
			return "<CommandText is empty>";
		var sql = new StringBuilder(command.CommandText);
		// Placeholders are matched with a ':' prefix, so parameters written as '@name' are left
		// unreplaced.
		foreach (DbParameter dbParameter in command.Parameters)
			// replace each named parameter with its value
			sql.Replace(":" + dbParameter.ParameterName, StringizeSqlParameter(dbParameter.Value));

		return sql.ToString();
	}

	/// <summary>
	/// Strings are quoted with embedded single quotes doubled, e.g. O'Neil becomes 'O''Neil'; null
	/// becomes the literal NULL.
	/// </summary>
	[NotNull]
	internal static string StringizeSqlParameter([CanBeNull] object parameterValue) =>
		parameterValue switch
		{
			null => "NULL",
			string stringValue => "'" + stringValue.Replace("'", "''") + "'",
			_ => parameterValue.ToString() ?? "NULL"
		};
}
