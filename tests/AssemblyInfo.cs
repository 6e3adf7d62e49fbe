using Xunit;

// Tests share process-wide settings (NordelinRuntime, CoreSettings), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
