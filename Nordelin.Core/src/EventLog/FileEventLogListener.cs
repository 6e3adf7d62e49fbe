/*
 * Appends error events to a text log file and drops every other event type. The constructor
 * creates the log's directory when the file is missing. Each error opens the file, writes one
 * comma-separated line and closes it.
 */
using System;
using System.IO;

namespace Nordelin.Core.EventLog
{
    public class FileEventLogListener : IHeliumEventLogListener
    {
        private static readonly object _lock = new object();

        public FileEventLogListener(string logName)
        {
            if (!File.Exists(logName))
            {
                var directory = Path.GetDirectoryName(logName);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            LogName = logName;
        }

        private string LogName { get; set; }

        public void OnEvent(string source, EventType eventType, string message)
        {
            //timestamp, source, type, message..
            if (eventType != EventType.Error)
            {
                return;
            }

            // The lock is static, so writes from all instances are serialized, even when they
            // target different files.
            lock (_lock)
            {
                using (var writer = new StreamWriter(File.Open(LogName, FileMode.Append, FileAccess.Write, FileShare.Read)))
                {
                    writer.WriteLine(string.Format("{0}, {1}, {2}, {3}", DateTime.Now, source, eventType, message));
                }
            }
        }
    }
}
