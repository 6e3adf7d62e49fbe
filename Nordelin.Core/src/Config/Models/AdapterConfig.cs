using System;
using System.Collections.Generic;

namespace Nordelin.Core.Config.Models
{
    public class AdapterConfig
    {
        /// <summary>
        /// One generator is shared by all instances, so ids drawn in quick succession do not come
        /// from clock-seeded generators that could repeat.
        /// </summary>
        private static readonly Random _random = new Random();

        private static int GetRandomId()
        {
            // Random is not thread-safe; without the lock, concurrent construction could corrupt
            // its state and start returning zeros.
            lock (_random)
            {
                // Ids fall in 0 to int.MaxValue - 1 and are not checked for uniqueness, so two
                // adapters can receive the same id.
                return _random.Next(int.MaxValue);
            }
        }

        /// <summary>
        /// Create a new AdapConfig object with the supplied id.
        /// </summary>
        /// <param name="name">the name associated with the new device</param>
        /// <param name="type">the class type of the device</param>
        /// <param name="deviceSettings">the name/value pair of settings for the device</param>
        /// <param name="tier">the tier designation of the adapter</param>
        public AdapterConfig(string name, Type type, Dictionary<string, string> deviceSettings, int tier) : this(GetRandomId(), name, type,  deviceSettings, tier)
        {
        }

        /// <summary>
        /// Create a new AdapConfig object.
        /// </summary>
        /// <param name="id">the id associated with the new device</param>
        /// <param name="name">the name associated with the new device</param>
        /// <param name="type">the class type of the device</param>
        /// <param name="deviceSettings">the name/value pair of settings for the device</param>
        /// <param name="tier">the tier designation of the adapter</param>
        public AdapterConfig(int id, string name, Type type, Dictionary<string, string> deviceSettings, int tier)
        {
            // Use this overload when reloading a saved config so the adapter keeps its stored id.
            Id = id;
            Name = name;
            // Stores the type's full name, such as "Namespace.ClassName", so a null type throws
            // here.
            TypeId = type.ToString();
            // The dictionary is kept by reference, not copied, so later edits by the caller show
            // up here.
            DeviceSettings = deviceSettings;
            Tier = tier;
        }

        /// <summary>
        /// The Adapter type id.
        /// </summary>
        public string TypeId { get; set; }

        /// <summary>
        /// The unique adapter id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The device name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The dictionary of settings for this device
        /// </summary>
        public Dictionary<string, string> DeviceSettings { get; set; }

        /// <summary>
        /// The adapter tier.
        /// </summary>
        public int Tier { get; set; }
    }
}
