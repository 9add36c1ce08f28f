/*
 * Reads Parental Control events from a SQLite database and turns each row into an event object
 * with read-only properties built on DA.Event. Each of the three load methods checks its
 * arguments, turns the time bounds into numbers for the query and returns a lazy sequence that is
 * also its own enumerator; nothing touches the database until the first MoveNext. That first call
 * gets a connection from the caller's factory, opens it, runs a query joining an event table to
 * TaskEvent, and keeps the reader open while one row is read per call. Connection, command and
 * reader are released at the end of the rows, on Dispose, or when any step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorveVia.UI.Framework.Guards;
using DA = NorveVia.UI.Platform.Reports.DataAccess;
using static NorveVia.Draveza.UI.Reports.DataAccess.DataAccessExtensions;

namespace NorveVia.Draveza.UI.Reports.DataAccess.ParentalControl
{
    /// <summary>
    /// File downloading performed by some user detected by Parental Control monitoring tools
    /// </summary>
    public class FileDownloadEvent : DA.Event
    {
        /// <summary>
        /// Creates FileDownloadEvent detected by Parental Control monitoring tools
        /// </summary>
        public FileDownloadEvent ( FileContentCategory contentCategory
                                 , string domain
                                 , string url
                                 , string extension
                                 , string filename
                                 , string userName
                                 , DownloadAction action
                                 , DA.Severity severity
                                 , long tableId
                                 , long id
                                 , DateTime timestamp
                                 , long taskEventId
                                 ) :
            base( taskEventId
                , timestamp
                , id
                , tableId
                , severity
                )
        {
            // Only the Parental Control fields are stored here; task event id, timestamp, id,
            // table id and severity go to the DA.Event base constructor above.
            ContentCategory = contentCategory;
            Domain = domain;
            Url = url;
            Extension = extension;
            FileName = filename;
            UserName = userName;
            Action = action;
        }

        /// <summary>
        /// Gives an empty event, returned by LoadBlockedEnumerable.Current before the first row is
        /// read; the string properties become empty strings, while ContentCategory and Action keep
        /// their enum default of zero.
        /// </summary>
        public FileDownloadEvent ( ) 
        {
            UserName = 
            Url = 
            FileName = 
            Extension = 
            Domain = string.Empty;
        }

        /// <summary>
        /// File content category according to the vendor's web content ratings
        /// </summary>
        public FileContentCategory ContentCategory { get; }

        /// <summary>
        /// Domain of the page downloading url was opened from
        /// </summary>
        public string Domain { get; }

        /// <summary>
        /// Specific resource address
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// File extension
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// File name
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// User name this event is tracked from
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Action Parental Control monitoring tools made with file being downloaded
        /// </summary>
        public DownloadAction Action { get; }

        /// <summary>
        /// Loads blocked file downloading events tracked between two moments
        /// </summary>
        public static IEnumerable<FileDownloadEvent> LoadBlocked ( string userId
                                                                 , DateTime from
                                                                 , DateTime to
                                                                 , Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory
                                                                 )
        {
            // Both checks run when LoadBlocked is called, not when enumeration starts, so bad
            // arguments fail at once even though the query is deferred.
            Guard.ArgumentIsNotNull( connectionFactory );
            Guard.ArgumentIsNotNullOrEmpty( userId );

            // Both bounds are converted now; the database is not opened until the returned
            // sequence is first advanced.
            return new LoadBlockedEnumerable( from.ToFileTimeWithCheck()
                                            , to.ToFileTimeWithCheck()
                                            , userId
                                            , connectionFactory
                                            );
        }

        /// <summary>
        /// Acts as both the sequence and its enumerator, so the first enumeration reuses this
        /// object instead of creating another.
        /// </summary>
        private class LoadBlockedEnumerable :
            IEnumerable<FileDownloadEvent>,
            IEnumerator<FileDownloadEvent>
        {
            public LoadBlockedEnumerable(long fromTimestamp,
                                        long toTimestamp,
                                        string userId,
                                        Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
            {
                _fromTimestamp = fromTimestamp;
                _toTimestamp = toTimestamp;
                _userId = userId;
                _connectionFactory = connectionFactory;
            }

            /// <summary>
            /// Builds a fresh enumerator with the same query inputs and state 0, so a second
            /// foreach opens a new connection and reruns the query. Setting _thisUsed to 1 means
            /// the copy's own GetEnumerator also hands out copies rather than itself.
            /// </summary>
            private LoadBlockedEnumerable(LoadBlockedEnumerable other)
            {
                _thisUsed = 1;
                _fromTimestamp = other._fromTimestamp;
                _toTimestamp = other._toTimestamp;
                _userId = other._userId;
                _connectionFactory = other._connectionFactory;
            }
            /// <summary>
            /// Called once per enumeration, in the first MoveNext; the connection it returns is
            /// opened and later disposed by this enumerator.
            /// </summary>
            readonly Func<Microsoft.Data.Sqlite.SqliteConnection> _connectionFactory;
            private long _fromTimestamp;
            private long _toTimestamp;
            private string _userId;
            /// <summary>
            /// These flags record which of connection, command and reader exist and are not yet
            /// released, so Dispose and the end-of-rows path release only those, and clearing a
            /// flag keeps an object from being released twice.
            /// </summary>
            private bool _connectionFinallyNeeded;
            private bool _queryCommandFinallyNeeded;
            private bool _readerFinallyNeeded;
            private Microsoft.Data.Sqlite.SqliteConnection _connection;
            private Microsoft.Data.Sqlite.SqliteCommand _queryCommand;
            private Microsoft.Data.Sqlite.SqliteDataReader _reader;
            private FileDownloadEvent _current;
            /// <summary>
            /// 0 means not started, 1 means reading rows, and -1 (set by Dispose or at the end of the
            /// rows) means finished.
            /// Any value other than 0 or 1 makes MoveNext return false.
            /// </summary>
            private int _state;
            /// <summary>
            /// Set to 1 the first time GetEnumerator hands out this instance; any later call sees 1
            /// and returns a copy.
            /// </summary>
            private int _thisUsed;

            /// <summary>
            /// Releases in reverse order of creation: reader, then command, then connection.
            /// Setting _state to -1 first means a MoveNext after Dispose returns false without
            /// reopening anything. It is called by foreach on exit and by MoveNext's catch block;
            /// once all flags are cleared, a repeat call does nothing.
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

            /// <summary>
            /// CompareExchange moves _thisUsed from 0 to 1 atomically, so even if two threads ask
            /// at once only one receives this instance and the other gets a copy.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                var result = System.Threading.Interlocked.CompareExchange ( ref _thisUsed
                                                                          , 1
                                                                          , 0
                                                                          ) == 0;
                return result ? this : new LoadBlockedEnumerable(this);
            }
            /// <summary>
            /// Same logic as the non-generic version above: the first caller gets this object,
            /// every later caller a new copy that runs its own query.
            /// </summary>
            public IEnumerator<FileDownloadEvent> GetEnumerator()
            {
                var result = System.Threading.Interlocked.CompareExchange ( ref _thisUsed
                                                                          , 1
                                                                          , 0
                                                                          ) == 0;
                return result ? this : new LoadBlockedEnumerable(this);
            }

            /// <summary>
            /// Restarting is not supported; to read again, call GetEnumerator for a new enumerator
            /// that reruns the query.
            /// </summary>
            public void Reset() => throw new NotSupportedException();

            /// <summary>
            /// The first call does the setup and reads the first row; later calls only read the
            /// next row. Any exception from the factory, Open, the query or a conversion disposes
            /// everything created so far and is rethrown.
            /// </summary>
            public bool MoveNext()
            {
                try
                {
                    switch (_state)
                    {
                        // State -1 (after the last row or Dispose) or any other value ends the
                        // enumeration without touching the database.
                        default:
                            return false;
                        case 1:
                            break;
                        // Each flag is set right after its object is created, so if a later step
                        // throws, Dispose releases exactly what exists.
                        case 0:
                            _connection = _connectionFactory();
                            _connectionFinallyNeeded = true;
                            _connection.Open();
                            // Keeps events whose TaskEvent timestamp lies strictly between the two
                            // bounds, that belong to the user and whose action is above 0. Rows
                            // are read by column position from SELECT *, which lists the download
                            // table's columns first and TaskEvent's after them, so the indices
                            // below depend on the column order of both tables.
                            var cmd = "SELECT *\r\n"
                                    + "                                  FROM ParentalControlFileDownloadEvent AS tbl\r\n"
                                    + "                                  INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id\r\n"
                                    + "                                  WHERE evt.timestamp > :_fromTimestamp\r\n"
                                    + "                                    AND evt.timestamp < :_toTimestamp\r\n"
                                    + "                                    AND tbl.userName = :_userId\r\n"
                                    + "                                    AND tbl.action > 0";
                            _queryCommand = new Microsoft.Data.Sqlite.SqliteCommand(cmd, _connection);
                            _queryCommandFinallyNeeded = true;

                            {
                                // The three names match the colon-prefixed placeholders in the
                                // query; values are bound by name, so the order of adding them
                                // does not matter.
                                var p = _queryCommand.Parameters;
                                p.Add(new Microsoft.Data.Sqlite.SqliteParameter("_userId", _userId));
                                p.Add(new Microsoft.Data.Sqlite.SqliteParameter("_toTimestamp", _toTimestamp));
                                p.Add(new Microsoft.Data.Sqlite.SqliteParameter("_fromTimestamp", _fromTimestamp));
                            }

                            _reader = _queryCommand.ExecuteReader();
                            _readerFinallyNeeded = true;
                            break;
                    }

                    // Read returns false when no rows remain; the null check treats a missing
                    // reader the same way, ending the enumeration.
                    var read = _reader?.Read() ?? false;

                    if ( read )
                    {
                        // Columns 0 to 7 come from the file download table and 8 to 11 from
                        // TaskEvent; for example index 8 supplies the event id and 11 the stored
                        // timestamp.
                        long taskEventId = _reader.GetInt64(0);
                        // The checked casts throw OverflowException if a stored value does not fit
                        // in an int, which the catch below turns into a Dispose before rethrowing.
                        DownloadAction action = (DownloadAction) checked((int) _reader.GetInt64(1));
                        string url = _reader.GetString(2);
                        string domain = _reader.GetString(3);
                        string extension = _reader.GetString(4);
                        string filename = _reader.GetString(5);
                        string username = _reader.GetString(6);
                        FileContentCategory contentCategory = ( FileContentCategory ) checked( ( int ) _reader.GetInt64(7) );

                        // A new event object is built for every row, so one returned earlier keeps
                        // its values after the enumerator moves on.
                        _current = new FileDownloadEvent
                        (
                            contentCategory: contentCategory,
                            domain: domain,
                            url: url,
                            extension: extension,
                            filename: filename,
                            userName: username,
                            action: action,
                            severity: ( DA.Severity ) checked( ( int ) _reader.GetInt64(10) ),
                            tableId: _reader.GetInt64(9),
                            id: _reader.GetInt64(8),
                            timestamp: _reader.GetInt64(11).FromFileTimeUtcWithCheck(),
                            taskEventId: taskEventId
                        );

                        // State 1 makes the next call skip the setup and go straight to reading.
                        _state = 1;
                        return true;
                    }
                        
                    // Once the rows run out, everything is released right away, without waiting
                    // for Dispose. Clearing the flags keeps a later Dispose from releasing
                    // anything a second time, and state -1 makes a later MoveNext return false.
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
                    // Releasing before rethrowing closes the connection even if the caller never
                    // disposes the enumerator after the failure, and state -1 ends any further
                    // MoveNext.
                    Dispose();
                    throw;
                }
            }

            object IEnumerator.Current => Current;

            /// <summary>
            /// Before the first successful MoveNext this returns a new empty event rather than
            /// null; after the last row it still holds the final event read.
            /// </summary>
            public FileDownloadEvent Current => _current ?? new FileDownloadEvent ( );
        }
    }

    /// <summary>
    /// Personal Info Control event
    /// </summary>
    public class PersonalInfoControlEvent : DA.Event
    {
        /// <summary>
        /// Stores the personal-info fields and passes the shared event fields to DA.Event; protocol
        /// arrives already cast from its stored integer to MessageProtocol.
        /// </summary>
        public PersonalInfoControlEvent
        (
            MessageProtocol protocol,
            string keyword,
            string personalInfo,
            string recipient,
            string userName,
            DA.Severity severity,
            long tableId,
            long id,
            DateTime timestamp,
            long taskEventId
        ) : base(taskEventId, timestamp, id, tableId, severity)
        {
            Protocol = protocol;
            Keyword = keyword;
            PersonalInfo = personalInfo;
            Recipient = recipient;
            UserName = userName;
        }

        /// <summary>
        /// Leaves every string property null and Protocol at its default, unlike the empty strings
        /// set by FileDownloadEvent's parameterless constructor.
        /// </summary>
        public PersonalInfoControlEvent ( ) 
        {
        }

        /// <summary>
        /// username related to this event
        /// </summary>
        public string UserName { get;}

        /// <summary>
        /// keyword was found during event detection
        /// </summary>
        public string Keyword { get;}

        /// <summary>
        /// Personal information parsed from event
        /// </summary>
        public string PersonalInfo { get;}

        /// <summary>
        /// Event protocol
        /// </summary>
        public MessageProtocol Protocol{ get;}

        /// <summary>
        /// Main message/response recipient
        /// </summary>
        public string Recipient{ get;}

        /// <summary>
        /// loads all parental control events
        /// </summary>
        public static IEnumerable<PersonalInfoControlEvent> Load ( string userId
                                                                 , DateTime from
                                                                 , DateTime to
                                                                 , Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory
                                                                 )
        {
            // Arguments are checked eagerly, while the query waits for the first MoveNext.
            Guard.ArgumentIsNotNull( connectionFactory );
            Guard.ArgumentIsNotNullOrEmpty( userId );

            long tsFrom;
            // DateTime.MinValue means no lower bound: it becomes 0, so the query's timestamp > 0
            // lets through every positive timestamp.
            if ( from == DateTime.MinValue )
            {
                tsFrom = 0;
            }
            else
            {
                // Dates earlier than DateTime.FromFileTime(0), the file-time origin expressed in
                // local time, are rejected here with the date in the message instead of reaching
                // ToFileTime.
                if ( from < DateTime.FromFileTime( 0 ) )
                    throw new ArgumentOutOfRangeException(nameof(from), from.ToString("u"), "Requested time is out of range");

                tsFrom = from.ToFileTime();
            }

            long tsTo;
            // The upper bound uses the same mapping, so passing DateTime.MinValue as to gives 0
            // and the condition timestamp < 0, which excludes every row whose timestamp is 0 or
            // more.
            if (to == DateTime.MinValue)
            {
                tsTo = 0;
            }
            else
            {
                if ( to < DateTime.FromFileTime( 0 ) )
                    throw new ArgumentOutOfRangeException(nameof(to), to.ToString("u"), "Requested time is out of range");

                tsTo = to.ToFileTime();
            }

            // The object initializer fills the internal fields; state and thisUsed stay 0, so the
            // first GetEnumerator returns this instance and its first MoveNext runs the query.
            return new LoadEnumerable
            {
                connectionFactory = connectionFactory,
                userId = userId,
                tsFrom = tsFrom,
                tsTo = tsTo
            };
        }

        /// <summary>
        /// Follows the same lazy, single-query design as FileDownloadEvent's enumerator, but keeps
        /// the query inputs, the parameter objects and the current row's raw column values in
        /// fields.
        /// </summary>
        private class LoadEnumerable : IEnumerable<PersonalInfoControlEvent>, IEnumerator<PersonalInfoControlEvent>
        {
            internal Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory;

            internal string userId;

            internal long tsFrom;

            internal long tsTo;

            /// <summary>
            /// Connection, command and reader are owned by this enumerator and released in Dispose
            /// or when the rows run out.
            /// </summary>
            internal Microsoft.Data.Sqlite.SqliteConnection connection;

            internal Microsoft.Data.Sqlite.SqliteCommand querycmd;

            internal Microsoft.Data.Sqlite.SqliteDataReader reader;

            internal Microsoft.Data.Sqlite.SqliteParameter userIdParameter;

            internal Microsoft.Data.Sqlite.SqliteParameter fromParameter;

            internal Microsoft.Data.Sqlite.SqliteParameter toParameter;

            /// <summary>
            /// These hold the raw values of the current row; only current, built from them, is
            /// exposed.
            /// </summary>
            internal long taskEventId;

            internal string userName;

            internal string recipient;

            internal string personalInfo;

            internal string keyword;

            internal long protocol;

            internal long id;

            internal long tableId;

            internal long severity;

            internal long timestamp;

            internal PersonalInfoControlEvent current;

            /// <summary>
            /// 0 means not started, 1 reading rows, -1 finished or disposed; MoveNext returns false
            /// for anything except 0 and 1.
            /// </summary>
            internal int state;

            private bool connectionFinallyNeeded;

            private bool querycmdFinallyNeeded;

            private bool readerFinallyNeeded;

            /// <summary>
            /// Turns from 0 to 1 when GetEnumerator hands out this instance; copies start at 1.
            /// </summary>
            private int thisUsed;

            /// <summary>
            /// Sets state to -1 first so no further rows are read, then releases reader, command
            /// and connection, each only if its flag shows it was created and not already released
            /// by the end-of-rows path.
            /// </summary>
            public void Dispose()
            {
                state = -1;
                if (readerFinallyNeeded)
                {
                    reader?.Dispose();
                }

                if (querycmdFinallyNeeded)
                {
                    querycmd?.Dispose();
                }

                if (connectionFinallyNeeded)
                {
                    connection?.Dispose();
                }
            }

            IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// The first caller receives this instance; later callers get a copy that shares only
            /// the query inputs, so each runs its own query on its own connection.
            /// </summary>
            public IEnumerator<PersonalInfoControlEvent> GetEnumerator()
            {
                if (System.Threading.Interlocked.CompareExchange(ref thisUsed, 1, 0) == 0)
                {
                    return this;
                }

                var copy = new LoadEnumerable();
                copy.CopyFrom(this);
                return copy;
            }

            public void Reset()
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// The first call connects, runs the query and reads the first row; later calls read
            /// one row each. On any exception everything opened so far is disposed and the
            /// exception rethrown.
            /// </summary>
            public bool MoveNext()
            {
                try
                {
                    switch (state)
                    {
                        default:
                            return false;
                        case 1:
                            break;
                        case 0:
                            connection = connectionFactory();
                            connectionFinallyNeeded = true;
                            connection.Open();
                            // Selects every personal-info event of the user whose TaskEvent
                            // timestamp is strictly between tsFrom and tsTo, with no further
                            // filter, unlike the blocked-only queries. SELECT * puts this table's
                            // columns before TaskEvent's, which the column indices below rely on.
                            querycmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT *\r\n                                  FROM ParentalControlPersonalInfoControlEvent AS tbl\r\n                                  INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id\r\n                                  WHERE tbl.userName = :userId AND evt.timestamp > :tsFrom AND evt.timestamp < :tsTo", connection);
                            querycmdFinallyNeeded = true;
                            // Each parameter is named like its placeholder without the colon; its
                            // value can be set after adding because binding happens when
                            // ExecuteReader runs.
                            toParameter = querycmd.CreateParameter();
                            toParameter.ParameterName = "tsTo";
                            querycmd.Parameters.Add(toParameter);
                            toParameter.Value = tsTo;
                            fromParameter = querycmd.CreateParameter();
                            fromParameter.ParameterName = "tsFrom";
                            querycmd.Parameters.Add(fromParameter);
                            fromParameter.Value = tsFrom;
                            userIdParameter = querycmd.CreateParameter();
                            userIdParameter.ParameterName = "userId";
                            querycmd.Parameters.Add(userIdParameter);
                            userIdParameter.Value = userId;
                            reader = querycmd.ExecuteReader();
                            readerFinallyNeeded = true;
                            break;
                    }

                    // The reader is used without a null check; it is always set here, since case 0
                    // assigns it and state 1 is reached only after that.
                    if (reader.Read())
                    {
                        // Columns are read from last to first: 0 to 5 belong to the personal-info
                        // table (task event id, user name, recipient, personal info, keyword,
                        // protocol) and 6 to 9 to TaskEvent (id, table id, severity, timestamp).
                        timestamp = reader.GetInt64(9);
                        severity = reader.GetInt64(8);
                        tableId = reader.GetInt64(7);
                        id = reader.GetInt64(6);
                        protocol = reader.GetInt64(5);
                        keyword = reader.GetString(4);
                        personalInfo = reader.GetString(3);
                        recipient = reader.GetString(2);
                        userName = reader.GetString(1);
                        taskEventId = reader.GetInt64(0);
                        // The checked casts throw OverflowException when a stored protocol or
                        // severity is outside int range; the catch then disposes before
                        // rethrowing.
                        current = new PersonalInfoControlEvent((MessageProtocol)checked((int)protocol), keyword, personalInfo, recipient, userName,
                                                 (DA.Severity)checked((int)severity), tableId, id,
                                                 timestamp.FromFileTimeUtcWithCheck(),
                                                 taskEventId);
                        state = 1;
                        return true;
                    }
                    else
                    {
                        // When the rows run out, reader, command and connection are released at
                        // once in reverse order, their flags cleared so Dispose skips them, and
                        // state -1 makes later calls return false.
                        readerFinallyNeeded = false;
                        reader?.Dispose();

                        querycmdFinallyNeeded = false;
                        querycmd?.Dispose();

                        connectionFinallyNeeded = false;
                        connection?.Dispose();

                        state = -1;
                        return false;
                    }
                }
                catch
                {
                    // Releases whatever was opened before the failure, then rethrows the original
                    // exception.
                    Dispose();
                    throw;
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            /// <summary>
            /// Returns null before the first successful MoveNext and the last event read after the
            /// rows end.
            /// </summary>
            public PersonalInfoControlEvent Current
            {
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// Copies only the query inputs; connection, reader, current row and state stay at
            /// their defaults, so the copy starts fresh. thisUsed = 1 makes the copy's own
            /// GetEnumerator hand out further copies.
            /// </summary>
            private void CopyFrom(LoadEnumerable other)
            {
                thisUsed = 1;
                this.userId = other.userId;
                this.tsFrom = other.tsFrom;
                this.tsTo = other.tsTo;
                this.connectionFactory = other.connectionFactory;
            }

        }
    }

    /// <summary>
    /// Website visit detected by Parental Control monitoring tools
    /// </summary>
    public class WebsiteEvent : DA.Event
    {
        /// <summary>
        /// Creates WebsiteEvent detected by Parental Control monitoring tools
        /// </summary>
        private WebsiteEvent ( long categories
                             , string domain
                             , string url
                             , string userName
                             , WebsiteAction action
                             , DA.Severity severity
                             , long tableId
                             , long id
                             , DateTime timestamp
                             , long taskEventId
                             ) :
            base( taskEventId
                , timestamp
                , id
                , tableId
                , severity
                )
        {
            // The constructor is private, so outside this class a populated WebsiteEvent comes
            // only from LoadBlocked; Categories stays the raw long read from the database, with no
            // enum conversion.
            Categories = categories;
            Domain = domain;
            Url = url;
            UserName = userName;
            Action = action;
        }

        /// <summary>
        /// Empty event returned by Current before any row is read; Categories is 0 and Action keeps
        /// its enum default.
        /// </summary>
        public WebsiteEvent ( ) 
        {
            UserName = 
            Url = 
            Domain = string.Empty;
        }

        /// <summary>
        /// Loads blocked website visits tracked between two moments
        /// </summary>
        public static IEnumerable<WebsiteEvent> LoadBlocked ( string userId
                                                            , DateTime from
                                                            , DateTime to
                                                            , Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory
                                                            )
        {
            Guard.ArgumentIsNotNull( connectionFactory );
            Guard.ArgumentIsNotNullOrEmpty( userId );

            // Bounds are converted when LoadBlocked is called, so if a conversion throws, it does
            // so here and not during enumeration.
            var timestampFrom = from.ToFileTimeWithCheck();
            var timestampTo = to.ToFileTimeWithCheck();

            // Returns a lazy sequence; no connection is made until the first MoveNext.
            return new LoadBlockedEnumerable(timestampFrom, timestampTo, userId, connectionFactory);
        }

        /// <summary>
        /// Website category according to the vendor's web content ratings
        /// </summary>
        public long Categories { get; }

        /// <summary>
        /// Domain of the visited page
        /// </summary>
        public string Domain { get; }

        /// <summary>
        /// Specific resource address
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// User name this event is tracked from
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Action Parental Control monitoring tools made with page being visited
        /// </summary>
        public WebsiteAction Action { get; }

        /// <summary>
        /// Same single-pass, lazily queried design as FileDownloadEvent's LoadBlockedEnumerable,
        /// reading from the website event table.
        /// </summary>
        private class LoadBlockedEnumerable: IEnumerable<WebsiteEvent>, IEnumerator<WebsiteEvent>
        {
            private readonly Func<Microsoft.Data.Sqlite.SqliteConnection> _connectionFactory;
            private long _timestampFrom;
            private long _timestampTo;
            private string _userId;
            /// <summary>
            /// Each is true between creating its resource and releasing it; they stop Dispose and
            /// the end-of-rows path from releasing the same object twice.
            /// </summary>
            private bool _needToFinalizeConnection;
            private bool _needToFinalizeQueryCommand;
            private bool _needToFinalizeReader;
            private Microsoft.Data.Sqlite.SqliteConnection _connection;
            private Microsoft.Data.Sqlite.SqliteCommand _queryCommand;
            private Microsoft.Data.Sqlite.SqliteDataReader _reader;
            /// <summary>
            /// 0 before the query runs, 1 while rows are being read, -1 once finished or disposed;
            /// MoveNext returns false for any value other than 0 or 1.
            /// </summary>
            private int _state;
            private int _thisUsed;
            private WebsiteEvent _current;

            public LoadBlockedEnumerable(long timestampFrom,
                                        long timestampTo,
                                        string userId,
                                        Func<Microsoft.Data.Sqlite.SqliteConnection> connectionFactory)
            {
                _timestampFrom = timestampFrom;
                _timestampTo = timestampTo;
                _userId = userId;
                _connectionFactory = connectionFactory;
            }

            /// <summary>
            /// Copy used for every GetEnumerator call after the first: same bounds, user and
            /// factory, state 0, and _thisUsed already 1.
            /// </summary>
            private LoadBlockedEnumerable(LoadBlockedEnumerable other)
            {
                _thisUsed = 1;
                _timestampFrom = other._timestampFrom;
                _timestampTo = other._timestampTo;
                _userId = other._userId;
                _connectionFactory = other._connectionFactory;
            }

            /// <summary>
            /// An empty WebsiteEvent is returned instead of null before the first row; after the
            /// rows end, the last event read stays.
            /// </summary>
            public WebsiteEvent Current => _current ?? new WebsiteEvent ( );

            /// <summary>
            /// Marks the enumerator finished, then releases reader, command and connection in that
            /// order, clearing each flag so a repeat call does nothing.
            /// </summary>
            public void Dispose()
            {
                _state = -1;
                if (_needToFinalizeReader)
                {
                    _needToFinalizeReader = false;
                    _reader?.Dispose();
                }

                if (_needToFinalizeQueryCommand)
                {
                    _needToFinalizeQueryCommand = false;
                    _queryCommand?.Dispose();
                }

                if (_needToFinalizeConnection)
                {
                    _needToFinalizeConnection = false;
                    _connection?.Dispose();
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                var result = System.Threading.Interlocked.CompareExchange ( ref _thisUsed
                                                                          , 1
                                                                          , 0
                                                                          ) == 0;
                return result ? this : new LoadBlockedEnumerable(this);
            }

            /// <summary>
            /// Atomically claims this instance for the first caller; every later caller gets a new
            /// copy that runs the query again.
            /// </summary>
            public IEnumerator<WebsiteEvent> GetEnumerator()
            {
                var result = System.Threading.Interlocked.CompareExchange ( ref _thisUsed
                                                                          , 1
                                                                          , 0
                                                                          ) == 0;
                return result ? this : new LoadBlockedEnumerable(this);
            }

            public void Reset() => throw new NotSupportedException();

            /// <summary>
            /// On the first call it connects, queries and reads the first row; afterwards it reads
            /// one row per call. Exceptions dispose everything opened so far and are rethrown.
            /// </summary>
            public bool MoveNext()
            {
                try
                {
                    switch (_state)
                    {
                        default:
                            return false;
                        case 1:
                            break;
                        case 0:
                            _connection = _connectionFactory();
                            _needToFinalizeConnection = true;
                            _connection.Open();
                            // Keeps website events of the user whose TaskEvent timestamp is
                            // strictly between the bounds and whose action is above 2. Columns 0
                            // to 5 come from the website table and 6 to 9 from TaskEvent, since
                            // SELECT * lists the first table's columns first.
                            var sql = "SELECT *\r\n"
                                    + "                                  FROM ParentalControlWebSiteEvent AS tbl\r\n"
                                    + "                                  INNER JOIN TaskEvent AS evt ON tbl.TaskEvent_id = evt.id\r\n"
                                    + "                                  WHERE evt.timestamp > :_timestampFrom\r\n"
                                    + "                                    AND evt.timestamp < :_timestampTo\r\n"
                                    + "                                    AND tbl.userName = :_userId\r\n"
                                    + "                                    AND tbl.action > 2";
                            _queryCommand = new Microsoft.Data.Sqlite.SqliteCommand(sql, _connection);
                            _needToFinalizeQueryCommand = true;
                            // Parameters are bound by name, so the order of adding them does not
                            // matter.
                            _queryCommand.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("_userId", _userId));
                            _queryCommand.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("_timestampFrom", _timestampFrom));
                            _queryCommand.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("_timestampTo", _timestampTo));
                            _reader = _queryCommand.ExecuteReader();
                            _needToFinalizeReader = true;
                            break;
                    }

                    // False when no row remains, or when no reader exists.
                    var read = _reader?.Read() ?? false;

                    if ( read )
                    {
                        // Index 9 is the TaskEvent timestamp and 8 the severity; columns 6 and 7
                        // give the id and table id.
                        long timestamp = _reader.GetInt64(9);
                        long taskEventId = _reader.GetInt64(0);
                        // Checked cast: an action value outside int range throws OverflowException
                        // and goes to the catch.
                        WebsiteAction action = (WebsiteAction) checked((int) _reader.GetInt64(1));
                        string url = _reader.GetString(2);
                        string domain = _reader.GetString(3);
                        string userName = _reader.GetString(4);
                        long categories = _reader.GetInt64(5);
                        long id = _reader.GetInt64(6);
                        long tableId = _reader.GetInt64(7);
                        _current = new WebsiteEvent
                        (
                            categories: categories,
                            domain: domain,
                            url: url,
                            userName: userName,
                            action: action,
                            severity: (DA.Severity) checked((int) _reader.GetInt64(8)),
                            tableId: tableId,
                            id: id,
                            timestamp: timestamp.FromFileTimeUtcWithCheck(),
                            taskEventId: taskEventId
                        );
                        // State 1 makes the next call skip the setup.
                        _state = 1;
                        return true;
                    }

                    // At the end of the rows, all resources are released right away in reverse
                    // order, the flags are cleared so a later Dispose does nothing, and state -1
                    // makes a later MoveNext return false.
                    _needToFinalizeReader = false;
                    _reader?.Dispose();
                    _needToFinalizeQueryCommand = false;
                    _queryCommand?.Dispose();
                    _needToFinalizeConnection = false;
                    _connection?.Dispose();
                    _state = -1;

                    return false;
                }
                catch
                {
                    // Frees what was opened so far; state -1 then ends any further MoveNext.
                    Dispose();
                    throw;
                }
            }

            object IEnumerator.Current => Current;
        }
    }
}
