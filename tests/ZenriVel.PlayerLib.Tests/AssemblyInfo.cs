// Tests share the process-wide network preferences and the fixed Art-Net port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
