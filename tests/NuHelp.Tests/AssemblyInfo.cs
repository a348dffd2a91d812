// The UI and the shared settings are single instances; the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
