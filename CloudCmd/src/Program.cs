/*
 * Entry point of the command-line tool. It loads the runtime, loads settings under the name the
 * runtime returns, runs the parsed command and shuts the runtime down.
 */
using System;
using System.Runtime;


using Nordelin.Core.Runtime;
using Nordelin.Core.Config;

using System.Diagnostics;
using Nordelin.Core.EventLog;
using Nordelin.Core.Engine;
using Nordelin.Core.Engine.FileSystem;
using Nordelin.Core.Engine.AtomRepository;
using System.Runtime.InteropServices;

namespace CloudCmd
{
    static class Program
    {
        /// <summary>
        /// Replaces all trace and debug listeners with ones that write to standard output, and adds
        /// a console listener to the event log.
        /// </summary>
        static void InitializeSTDIODiagnostics()
        {
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

            Debug.Listeners.Clear();
            Debug.Listeners.Add(new TextWriterTraceListener(Console.Out));

            HeliumEventLog.Instance.AddListener(new ConsoleListener());
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string appName = NordelinRuntime.Load("CloudCmd");

            NordelinAppSettings.Load(appName);

            // Only the command run is guarded. Its exception is printed, not rethrown, and
            // Shutdown runs whether the command succeeds or fails.
            try
            {
                CommandLineParser.ExecuteCommand(args);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("CommandTreeNode failed due to an unhandled exception: {0}", e));
            }
            finally
            {
                NordelinRuntime.Instance.Shutdown();
            }
        }

    }
}
