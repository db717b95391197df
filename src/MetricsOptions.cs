namespace Mode.Metrics
{
    public sealed class MetricsOptions
    {
        // The URL of the metrics service that batches are posted to.
        public string? Endpoint { get; set; }
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(5);
    }
}
