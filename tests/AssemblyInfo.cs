// The tests change process-wide settings (environment variables such as SystemRoot and
// PCC_MACHINE), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
