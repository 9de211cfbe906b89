/*
 * Writes exceptions with a sortable timestamp to a trace file, and also to the Windows event log
 * under the scheduling service's source. StartLogging creates the file's folder and sets
 * AutoFlush, so each line reaches disk at once.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ADPhotos.Common.Logging
{
    public static class Logger
    {
        public static void StartLogging(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            Trace.Listeners.Add(new TextWriterTraceListener(path));
            Trace.AutoFlush = true;
        }

        public static void Write(Exception e)
        {
            Trace.WriteLine(DateTime.Now.ToString("s") + " " + e);
        }

        public static void WriteToEventLog(Exception e)
        {
            Write(e);
            EventLog.WriteEntry("ADPhotosSchedulingService", e.ToString(), EventLogEntryType.Error);
        }
    }
}
