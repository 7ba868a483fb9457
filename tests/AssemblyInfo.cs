// Every test drives the one static engine stand-in, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
