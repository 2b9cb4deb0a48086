// The clinic workspace (ClinicWorkspace.Root) is process-wide, so tests that open a database run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
