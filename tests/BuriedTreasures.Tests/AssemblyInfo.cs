using Xunit;

// Tests share one engine and one set of Harmony patches: one collection, no parallel runs.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]
