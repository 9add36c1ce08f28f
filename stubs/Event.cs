// Stand-in for the maker's framework (NorveVia.UI.Platform), which no package registry serves.
using System;

namespace NorveVia.UI.Platform.Reports.DataAccess
{
    /// <summary>
    /// Severity of a stored event; the report loaders cast the stored integer to it.
    /// </summary>
    public enum Severity
    {
    }

    /// <summary>
    /// The TaskEvent row that every report event is joined with.
    /// </summary>
    public abstract class Event
    {
        protected Event()
        {
        }

        protected Event(long taskEventId, DateTime timestamp, long id, long tableId, Severity severity)
        {
            TaskEventId = taskEventId;
            Timestamp = timestamp;
            Id = id;
            TableId = tableId;
            Severity = severity;
        }

        public long TaskEventId { get; }

        public DateTime Timestamp { get; }

        public long Id { get; }

        public long TableId { get; }

        public Severity Severity { get; }
    }
}
