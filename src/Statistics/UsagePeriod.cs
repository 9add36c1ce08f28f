/*
 * Holds a span of computer or internet use on one device, and streams such spans for a user from
 * two statistics tables. LoadComputerUsage and LoadInternetUsage check and convert their arguments
 * at the call. They then return hand-written enumerators that open a connection, run a query and
 * read rows only as MoveNext is called. Each enumerator keeps its connection, command and reader
 * together with flags that tell Dispose which of them exist. Those resources are released when the
 * rows run out, when an error escapes, or when the caller disposes early.
 */
using Microsoft.Data.Sqlite;
using NorveVia.UI.Core;
using NorveVia.UI.Framework.Guards;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl.Statistics
{
    public class UsagePeriod
    {
        /// <summary>
        /// Время начала
        /// </summary>
        public DateTime StartTime { get; }

        /// <summary>
        /// Время окончания
        /// </summary>
        public DateTime StopTime { get; }

        /// <summary>
        /// Идентификатор устройства, учета использования которого загружены в экземпляр
        /// </summary>
        public string Uuid { get; }

        /// <summary>
        /// The empty instance has an empty Uuid and both times at DateTime.MinValue, so its
        /// Duration is zero. The enumerators return such a value from Current before any row is
        /// read.
        /// </summary>
        public UsagePeriod() => Uuid = "";

        /// <summary>
        /// Times are stored as given, with no ordering check, so Duration = StopTime - StartTime is
        /// negative if they are reversed. For example, 10:00 to 10:30 gives 30 minutes.
        /// </summary>
        public UsagePeriod(
            string uuid,
            DateTime startTime,
            DateTime stopTime)
        {
            Uuid = uuid;
            StartTime = startTime;
            StopTime = stopTime;
        }

        /// <summary>
        /// Длительность
        /// </summary>
        public TimeSpan Duration => StopTime - StartTime;

        /// <summary>
        /// Загружает статистику использования компьютера
        /// </summary>
        public static IEnumerable<UsagePeriod> LoadComputerUsage(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            // These guards and the ToFileTimeWithCheck conversions run when the method is called,
            // so bad arguments fail here rather than on first enumeration.
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            return new LoadComputerUsageEnumerable(from.ToFileTimeWithCheck(), to.ToFileTimeWithCheck(), userId, connectionFactory);
        }

        public static IEnumerable<UsagePeriod> LoadInternetUsage(
            string userId,
            DateTime from,
            DateTime to,
            Func<SqliteConnection> connectionFactory
        )
        {
            // Same eager checks as LoadComputerUsage; only the enumerator, and so the table
            // queried, differ.
            Guard.ArgumentIsNotNull(connectionFactory);
            Guard.ArgumentIsNotNullOrEmpty(userId);
            return new LoadInternetUsageEnumerable(from.ToFileTimeWithCheck(), to.ToFileTimeWithCheck(), userId, connectionFactory);
        }

        /// <summary>
        /// One object serves as both sequence and first enumerator. _state is 0 before the query
        /// runs, 1 while rows are being read, and -1 after the last row, an error or Dispose. Any
        /// value other than 0 or 1 makes MoveNext return false.
        /// </summary>
        private class LoadInternetUsageEnumerable : IEnumerator<UsagePeriod>, IEnumerable<UsagePeriod>
        {
            private readonly Func<SqliteConnection> _connectionFactory;

            /// <summary>
            /// Each *FinallyNeeded flag is set right after its resource is created and cleared just
            /// before that resource is disposed. Dispose therefore releases exactly the resources
            /// that exist, and none of them twice.
            /// </summary>
            private bool _connectionFinallyNeeded;
            private UsagePeriod _current;

            private long _fromTimestamp;

            private bool _queryCommandFinallyNeeded;
            private bool _readerFinallyNeeded;

            private SqliteConnection _connection;

            private SqliteCommand _queryCommand;

            private SqliteDataReader _reader;

            private int _state;

            /// <summary>
            /// Becomes 1 once this instance has been handed out as its own enumerator;
            /// GetEnumerator claims it atomically.
            /// </summary>
            private int _thisUsed;
            private long _toTimestamp;
            private string _userId;

            public LoadInternetUsageEnumerable(long fromTimestamp, long toTimestamp, string userId,
                Func<SqliteConnection> connectionFactory)
            {
                _fromTimestamp = fromTimestamp;
                _toTimestamp = toTimestamp;
                _userId = userId;
                _connectionFactory = connectionFactory;
            }

            /// <summary>
            /// The copy starts in state 0 with no resources, so it reruns the query from the
            /// beginning. Its _thisUsed is already 1, so the copy never hands itself out.
            /// </summary>
            private LoadInternetUsageEnumerable(LoadInternetUsageEnumerable other)
            {
                _thisUsed = 1;
                _fromTimestamp = other._fromTimestamp;
                _toTimestamp = other._toTimestamp;
                _userId = other._userId;
                _connectionFactory = other._connectionFactory;
            }

            #region Члены IEnumerator<UsagePeriod>

            /// <summary>
            /// Before the first row, each call returns a new empty UsagePeriod. After that, it
            /// keeps returning the last row read, even once the rows run out.
            /// </summary>
            public UsagePeriod Current => _current ?? new UsagePeriod();

            /// <summary>
            /// May be called at any point. Setting _state to -1 first makes later MoveNext calls
            /// return false. Resources are released as reader, command, then connection, the
            /// reverse of their creation.
            /// </summary>
            public void Dispose()
            {
                _state = -1;
                if (_readerFinallyNeeded)
                {
                    _readerFinallyNeeded = false;
                    _reader?.Dispose();
                }

                if (_queryCommandFinallyNeeded)
                {
                    _queryCommandFinallyNeeded = false;
                    _queryCommand?.Dispose();
                }

                if (_connectionFinallyNeeded)
                {
                    _connectionFinallyNeeded = false;
                    _connection?.Dispose();
                }
            }

            #endregion

            #region Члены IEnumerable

            IEnumerator IEnumerable.GetEnumerator()
            {
                return Interlocked.CompareExchange(ref _thisUsed, 1, 0) == 0
                    ? this
                    : new LoadInternetUsageEnumerable(this);
            }

            /// <summary>
            /// The first call atomically claims this instance as the enumerator. Any later call,
            /// such as a second foreach over the same sequence, gets a fresh copy that reruns the
            /// query.
            /// </summary>
            public IEnumerator<UsagePeriod> GetEnumerator()
            {
                return Interlocked.CompareExchange(ref _thisUsed, 1, 0) == 0
                    ? this
                    : new LoadInternetUsageEnumerable(this);
            }

            #endregion

            #region Члены IEnumerator

            public void Reset() => throw new NotSupportedException();

            public bool MoveNext()
            {
                try
                {
                    if (_state != 1)
                    {
                        if (_state != 0)
                        {
                            return false;
                        }

                        // Each flag is set as soon as its resource exists. If Open or
                        // ExecuteReader then throws, the catch block's Dispose closes only what
                        // was already created.
                        _connection = _connectionFactory();
                        _connectionFinallyNeeded = true;
                        _connection.Open();

                        // Each row is clipped to the window: start = MAX(startTime, from) and stop
                        // = MIN(stopTime or lastWorkTime, to). For example, from 200 and to 400
                        // with a row running from 100 to 500 yield 200 to 400. Only rows
                        // overlapping the window are returned, latest start first.
                        _queryCommand = new SqliteCommand(
                            @$"
                            SELECT uuid,
                                   MAX(startTime, :{nameof (_fromTimestamp)}) as startTime,
                                   MIN(coalesce(stopTime, lastWorkTime), :{nameof (_toTimestamp)}) as stopTime
                                FROM ParentalControlInternetUsageStatistics
                                WHERE isValid = 1
                                  AND lastWorkTime > :{nameof (_fromTimestamp)}
                                  AND startTime < :{nameof (_toTimestamp)}
                                  AND userName = :{nameof (_userId)}
                                ORDER BY startTime DESC", _connection);
                        _queryCommandFinallyNeeded = true;

                        var p = _queryCommand.Parameters;
                        // nameof yields "_fromTimestamp" and so on, the same text as the
                        // placeholders in the interpolated SQL, so renaming a field keeps both in
                        // step.
                        p.Add(new SqliteParameter(nameof (_fromTimestamp), _fromTimestamp));
                        p.Add(new SqliteParameter(nameof (_toTimestamp), _toTimestamp));
                        p.Add(new SqliteParameter(nameof (_userId), _userId));

                        _reader = _queryCommand.ExecuteReader();
                        _readerFinallyNeeded = true;
                    }

                    // A null reader counts as no more rows. SQLite's multi-argument MAX and MIN
                    // yield NULL when any argument is NULL. A NULL time column is therefore mapped
                    // to file time 0 rather than passed to GetInt64.
                    if (_reader?.Read() ?? false)
                    {
                        _current = new UsagePeriod(
                            _reader.GetString(0),
                            !_reader.IsDBNull(1) ? _reader.GetInt64(1).FromFileTimeUtcWithCheck() : 0L.FromFileTimeUtcWithCheck(),
                            !_reader.IsDBNull(2) ? _reader.GetInt64(2).FromFileTimeUtcWithCheck() : 0L.FromFileTimeUtcWithCheck()
                            );
                        // State 1 makes later calls skip the setup block and only read the next
                        // row.
                        _state = 1;
                        return true;
                    }

                    // At the end of the rows, the resources are released in reverse order of
                    // creation, and state -1 makes later calls return false.
                    _readerFinallyNeeded = false;
                    _reader?.Dispose();
                    _queryCommandFinallyNeeded = false;
                    _queryCommand?.Dispose();
                    _connectionFinallyNeeded = false;
                    _connection?.Dispose();
                    _state = -1;
                    return false;
                }
                catch
                {
                    // Any failure during setup or reading releases every created resource and sets
                    // state -1 before the exception propagates.
                    Dispose();
                    throw;
                }
            }

            object IEnumerator.Current => Current;

            #endregion
        }

        /// <summary>
        /// Uses the same state machine, resource flags and copy-on-later-GetEnumerator scheme as
        /// the internet enumerator, but reads ParentalControlComputerUsageStatistics.
        /// </summary>
        private class LoadComputerUsageEnumerable : IEnumerator<UsagePeriod>, IEnumerable<UsagePeriod>
        {
            private readonly Func<SqliteConnection> _connectionFactory;

            private bool _connectionFinallyNeeded;
            private UsagePeriod _current;

            private long _fromTimestamp;

            private bool _queryCommandFinallyNeeded;
            private bool _readerFinallyNeeded;
            private SqliteConnection _connection;

            private SqliteCommand _queryCommand;

            private SqliteDataReader _reader;

            private int _state;

            private int _thisUsed;
            private long _toTimestamp;
            private string _userId;

            public LoadComputerUsageEnumerable(long fromTimestamp, long toTimestamp, string userId,
                Func<SqliteConnection> connectionFactory)
            {
                _fromTimestamp = fromTimestamp;
                _toTimestamp = toTimestamp;
                _userId = userId;
                _connectionFactory = connectionFactory;
            }

            private LoadComputerUsageEnumerable(LoadComputerUsageEnumerable other)
            {
                _thisUsed = 1;
                _fromTimestamp = other._fromTimestamp;
                _toTimestamp = other._toTimestamp;
                _userId = other._userId;
                _connectionFactory = other._connectionFactory;
            }

            #region Члены IEnumerator<UsagePeriod>

            public void Dispose()
            {
                _state = -1;
                if (_readerFinallyNeeded)
                {
                    _readerFinallyNeeded = false;
                    _reader?.Dispose();
                }

                if (_queryCommandFinallyNeeded)
                {
                    _queryCommandFinallyNeeded = false;
                    _queryCommand?.Dispose();
                }

                if (_connectionFinallyNeeded)
                {
                    _connectionFinallyNeeded = false;
                    _connection?.Dispose();
                }
            }

            #endregion

            #region Члены IEnumerable

            /// <summary>
            /// The first call takes this instance; later calls get a fresh copy that starts in
            /// state 0 and queries again.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator() => Interlocked.CompareExchange(ref _thisUsed, 1, 0) == 0 ? this : new LoadComputerUsageEnumerable(this);

            public IEnumerator<UsagePeriod> GetEnumerator() => Interlocked.CompareExchange(ref _thisUsed, 1, 0) == 0 ? this : new LoadComputerUsageEnumerable(this);

            #endregion

            #region Члены IEnumerator

            public void Reset() => throw new NotSupportedException();

            public bool MoveNext()
            {
                try
                {
                    if (_state != 1)
                    {
                        if (_state != 0)
                        {
                            return false;
                        }

                        _connection = _connectionFactory();
                        _connectionFinallyNeeded = true;
                        _connection.Open();

                        // Same clipping as the internet query: each row becomes MAX(startTime,
                        // from) to MIN(stopTime or lastWorkTime, to). Only overlapping rows are
                        // kept, latest start first.
                        _queryCommand = new SqliteCommand(
                            @"SELECT uuid,
                                    MAX(startTime, :_fromTimestamp) as startTime,
                                    MIN(coalesce(stopTime, lastWorkTime), :_toTimestamp) as stopTime
                                FROM ParentalControlComputerUsageStatistics
                                WHERE isValid = 1
                                  AND lastWorkTime > :_fromTimestamp
                                  AND startTime < :_toTimestamp
                                  AND userName = :_userId
                                ORDER BY startTime DESC", _connection);

                        _queryCommandFinallyNeeded = true;

                        var p = _queryCommand.Parameters;
                        // The names here are literal strings and must match the :_userId,
                        // :_toTimestamp and :_fromTimestamp placeholders. Binding is by name, so
                        // the order of the Add calls does not matter.
                        p.Add(new SqliteParameter("_userId", _userId));
                        p.Add(new SqliteParameter("_toTimestamp", _toTimestamp));
                        p.Add(new SqliteParameter("_fromTimestamp", _fromTimestamp));

                        _reader = _queryCommand.ExecuteReader();
                        _readerFinallyNeeded = true;
                    }

                    if (_reader?.Read() ?? false)
                    {
                        _current = new UsagePeriod(
                            _reader.GetString(0),
                            !_reader.IsDBNull(1) ? _reader.GetInt64(1).FromFileTimeUtcWithCheck() : 0L.FromFileTimeUtcWithCheck(),
                            !_reader.IsDBNull(2) ? _reader.GetInt64(2).FromFileTimeUtcWithCheck() : 0L.FromFileTimeUtcWithCheck()
                        );
                        _state = 1;
                        return true;
                    }

                    _readerFinallyNeeded = false;
                    _reader?.Dispose();
                    _queryCommandFinallyNeeded = false;
                    _queryCommand?.Dispose();
                    _connectionFinallyNeeded = false;
                    _connection?.Dispose();
                    _state = -1;
                    return false;
                }
                catch (ObjectDisposedException ex)
                {
                    // An ObjectDisposedException is passed to
                    // ExceptionPolicy.ProcessExceptionInService and ends the enumeration with
                    // false instead of propagating.
                    ExceptionPolicy.ProcessExceptionInService(ex, null);
                    return false;
                }
                catch
                {
                    // Every other exception releases the resources and is rethrown.
                    Dispose();
                    throw;
                }
            }

            object IEnumerator.Current => Current;

            #endregion

            #region Члены IEnumerator<UsagePeriod>

            /// <summary>
            /// Gives the same empty value as the internet enumerator: an empty Uuid and both times
            /// at DateTime.MinValue until the first row is read.
            /// </summary>
            public UsagePeriod Current => _current ?? new UsagePeriod("",DateTime.MinValue, DateTime.MinValue);

            #endregion
        }
    }
}
