using Xunit;

// The tests share singletons, the registry and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
