/*
 * A run's per-object results: each LogEntry holds the object's name, a status and, on failure, the
 * error message. Logs is the list that a run fills and LogFileExporter writes out.
 */
using System.Collections.Generic;

namespace ADPhotos.Common.Logging
{
    public enum LogEntryStatus
    {
        NoStatus,
        Updated,
        Exported,
        NoPhoto,
        Error
    }

    public class LogEntry
    {
        public LogEntry(string name, LogEntryStatus status)
        {
            Name = name;
            Status = status;
        }

        public string Name { get; set; }
        public LogEntryStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class Logs : List<LogEntry>
    {
    }
}
