using Xunit;

// The library keeps process-wide state (the service instance, the name generators, the registry),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
