using Xunit;

// Each test class starts the plugin through the host, which keeps its state in statics: one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
