/*
 * Where batches are posted and how often; every five seconds by default.
 */
namespace Mode.Metrics
{
    public sealed class MetricsOptions
    {
        public string? Endpoint { get; set; }
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(5);
    }
}
