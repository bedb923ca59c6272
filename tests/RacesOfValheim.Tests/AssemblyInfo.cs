using Xunit;

// The plugin keeps its state in statics (configs, the local player, the game's singletons),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
