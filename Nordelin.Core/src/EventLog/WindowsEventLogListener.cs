/*
 * Writes engine events into the Windows event log under a named source, first registering that
 * source in the chosen log (Application by default) if it does not exist yet. Trace events become
 * Information entries, and Warning and Error keep their own levels; any other event type is not
 * written.
 */
using System.Diagnostics;

namespace Nordelin.Core.EventLog
{
    /// <summary>
    /// Listens to the default Windows application log for events.
    /// </summary>
    public class WindowsEventLogListener : IHeliumEventLogListener
    {
        public WindowsEventLogListener(string sourceName)
            : this(sourceName, "Application")
        {
        }

        public WindowsEventLogListener(string sourceName, string sourceLogName)
        {
            SourceName = sourceName;
            SourceLogName = sourceLogName;
            // Creating an event source needs administrative rights, so the first run under a new
            // source name can fail with a security exception.
            if (!System.Diagnostics.EventLog.SourceExists(sourceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(sourceName, sourceLogName);
            }
        }

        public string SourceName { get; private set; }
        public string SourceLogName { get; private set; }

        public void OnEvent(string source, EventType eventType, string message)
        {
            switch (eventType)
            {
                case EventType.Trace:
                    System.Diagnostics.EventLog.WriteEntry(SourceName, message, EventLogEntryType.Information);
                    break;
                case EventType.Warning:
                    System.Diagnostics.EventLog.WriteEntry(SourceName, message, EventLogEntryType.Warning);
                    break;
                case EventType.Error:
                    System.Diagnostics.EventLog.WriteEntry(SourceName, message, EventLogEntryType.Error);
                    break;
            }
        }
    }
}
