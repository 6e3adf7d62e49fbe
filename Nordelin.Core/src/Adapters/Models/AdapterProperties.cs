/*
 * Pairs an adapter's configuration with whether it is currently connected.
 */
using Nordelin.Core.Config.Models;

namespace Nordelin.Core.Adapters.Models
{
    public class AdapterProperties
    {
        public bool IsConnected { get; set; }
        public AdapterConfig Config { get; set; }
    }
}
