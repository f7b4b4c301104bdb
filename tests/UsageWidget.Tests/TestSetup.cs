using Xunit;

// Tests point the process-wide SettingsStore.DataDirectoryOverride and the services' address settings at
// folders and servers of their own, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
