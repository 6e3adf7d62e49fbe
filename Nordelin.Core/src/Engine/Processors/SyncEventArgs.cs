using System;

namespace Nordelin.Core.Engine.Processors
{
    /// <summary>
    /// Raised on SyncProcessor.SyncEvent when the first sync operation starts.
    /// </summary>
    public class SyncStartEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised on SyncProcessor.SyncEvent when the last running sync operation stops.
    /// </summary>
    public class SyncStopEventArgs : EventArgs
    {
    }
}
