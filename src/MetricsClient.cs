/*
 * Collects request and exception events in a concurrent queue and posts them in batches, as one
 * JSON array, to the configured endpoint. A loop started by the constructor waits FlushInterval,
 * then drains and posts the queue, so callers only enqueue and never wait on the network.
 * ShutdownAsync stops the loop and flushes once more. Exception events read their request details
 * from the calling flow's RequestScope.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace Mode.Metrics
{
    public sealed class MetricsClient
    {
        private readonly MetricsOptions _options;
        private readonly ConcurrentQueue<object> _events = new();
        private readonly HttpClient _http = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;

        public MetricsClient(MetricsOptions options)
        {
            _options = options;
            _loop = Task.Run(RunAsync);
        }

        public void CompleteRequest(HttpRequestInfo request, int statusCode, double durationMs, string? contentType, long? contentLength, string[] excludePaths)
        {
            // Case-insensitive prefix match: with "/health" excluded, a request to "/HEALTH/live"
            // is dropped before any delegate runs.
            if (excludePaths.Any(path => request.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase))) return;
            _events.Enqueue(new { type = "request", method = request.Method, path = request.Path, route = request.Route?.Invoke(), status = statusCode, durationMs, contentType, contentLength, ip = request.ClientIp, consumer = request.IdentifyRequest?.Invoke() });
        }

        public void CaptureException(Exception exception, string? consumer, IDictionary<string, object?>? properties, bool handled, string source)
        {
            var request = RequestScope.Current?.Request;
            // An explicit consumer wins over IdentifyRequest; outside a request scope every
            // request field is null.
            _events.Enqueue(new { type = "exception", exceptionType = exception.GetType().Name, message = exception.Message, text = exception.ToString(), handled, source, properties, consumer = consumer ?? request?.IdentifyRequest?.Invoke(),
                method = request?.Method, url = request?.Url, host = request?.Host, ip = request?.ClientIp, cookie = request?.Cookie, headers = request?.Headers });
        }

        public async Task ShutdownAsync()
        {
            // Cancelling and then awaiting the loop before the last flush keeps two flushes from
            // draining the queue at once, and still sends what arrived after the last tick.
            _stop.Cancel();
            await _loop.ConfigureAwait(false);
            await FlushAsync().ConfigureAwait(false);
        }

        private async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    // Cancellation ends the delay with OperationCanceledException, which the catch
                    // turns into a normal exit; a flush already running is not cancelled.
                    await Task.Delay(_options.FlushInterval, _stop.Token).ConfigureAwait(false);
                    await FlushAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task FlushAsync()
        {
            var batch = new List<object>();
            while (_events.TryDequeue(out var item)) batch.Add(item);
            if (batch.Count == 0) return;
            try
            {
                // Metrics must never break the app, so a failed post drops its batch.
                using var response = await _http.PostAsJsonAsync(_options.Endpoint, batch).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
