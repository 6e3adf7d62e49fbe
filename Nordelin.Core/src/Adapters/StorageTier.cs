namespace Nordelin.Core.Adapters
{
    /// <summary>
    /// The storage tiers atoms are spread over.
    /// </summary>
    public static class StorageTier
    {
        /// <summary>
        /// The local atoms table of the volume's settings file.
        /// </summary>
        public const int Tier0 = 0;

        /// <summary>
        /// Local storage, such as a folder.
        /// </summary>
        public const int Tier1 = 1;

        /// <summary>
        /// Cloud storage.
        /// </summary>
        public const int Tier2 = 2;
    }
}
