using Xunit;

// The program's settings and cloner memory are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
