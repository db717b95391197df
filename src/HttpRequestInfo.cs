/*
 * Snapshot of one HTTP request that MetricsClient reads when it builds request and exception
 * events; Route and IdentifyRequest are delegates, run only when an event is built.
 */
namespace Mode.Metrics
{
    public sealed class HttpRequestInfo
    {
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        public string? Host { get; set; }
        public string Url { get; set; } = "";
        public string Cookie { get; set; } = "";
        /// <summary>
        /// Case-insensitive keys let the X-Forwarded-For lookup match whatever casing the headers
        /// were copied with.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string? RemoteIp { get; set; }
        public bool TrustProxy { get; set; }
        public Func<string?>? IdentifyRequest { get; set; }
        public Func<string?>? Route { get; set; }

        // Only a trusted proxy's header is believed; its first entry is the original client.
        public string? ClientIp => TrustProxy && Headers.TryGetValue("X-Forwarded-For", out var forwarded) ? forwarded.Split(',')[0].Trim() : RemoteIp;
    }
}
