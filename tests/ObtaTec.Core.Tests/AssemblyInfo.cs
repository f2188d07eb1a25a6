// The tests share the spooler folder, the settings folder and environment variables: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
