/*
 * Fans each trace, warning or error message out to every registered listener, in the order the
 * listeners were added. Listeners added through AddListener on the shared Instance receive
 * messages logged from any caller of that instance.
 */
using System;
using System.Collections.Generic;

namespace Nordelin.Core.EventLog
{
    public class HeliumEventLog
    {
        private readonly List<IHeliumEventLogListener> _listeners =
            new List<IHeliumEventLogListener>();

        private static HeliumEventLog _instance;
        /// <summary>
        /// Gets a global event log. 
        /// </summary>
        public static HeliumEventLog Instance
        {
            get 
            {
                // The shared log is created on the first read of Instance, and later reads return
                // that same object.
                if (_instance == null)
                {
                    _instance = new HeliumEventLog();
                }
                return _instance;
            }
        }

        public void AddListener(IHeliumEventLogListener listener)
        {
            _listeners.Add(listener);
        }

        public void Trace(string message)
        {
            LogEvent(EventType.Trace, message);
        }

        public void Warning(string message)
        {
            LogEvent(EventType.Warning, message);
        }

        public void Error(string message)
        {
            LogEvent(EventType.Error, message);
        }

        private void LogEvent(EventType eventType, string message)
        {
            foreach (var listener in _listeners)
            {
                // An exception from one listener is discarded, so the listeners after it still
                // receive the message.
                try
                {
                    // The first argument is always an empty string.
                    listener.OnEvent(String.Empty, eventType, message);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
