/*
 * Event arguments that carry a single INordelinAdapter to event handlers.
 */
using System;
using Nordelin.Core.Adapters;

namespace Nordelin.Core.Engine.Storage
{
    public class AddAdapterEventArgs : EventArgs
    {
        public INordelinAdapter Adapter { get; set; }
    }
}
