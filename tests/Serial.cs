using Xunit;

// The engine stand-in, the plug-in's settings and its patches are per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
