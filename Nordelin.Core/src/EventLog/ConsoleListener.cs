/*
 * Forwards only Trace events to System.Diagnostics.Trace, so they reach its configured listeners;
 * all other event types, and the source, are ignored.
 */
using System.Diagnostics;

namespace Nordelin.Core.EventLog
{
    public class ConsoleListener : IHeliumEventLogListener
    {
        public void OnEvent(string source, EventType eventType, string message)
        {
            switch (eventType)
            {
                case EventType.Trace:
                    Trace.WriteLine(message);
                    break;
            }
        }
    }
}
