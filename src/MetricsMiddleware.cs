/*
 * Measures each HTTP request and reports it to the metrics client. A snapshot of the request is
 * taken before the rest of the pipeline runs, and a request scope is kept open for the whole call.
 * Exceptions are reported and rethrown. Completion is always reported with status, elapsed
 * milliseconds, content type, length and excluded paths.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Mode.Metrics.AspNetCore
{
    public sealed class MetricsMiddlewareOptions
    {
        public string[] ExcludePaths { get; set; } = Array.Empty<string>();
        public bool TrustProxy { get; set; }
        public Func<HttpContext, string?>? IdentifyRequest { get; set; }
    }

    public sealed class MetricsMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly MetricsClient _metrics;
        private readonly MetricsMiddlewareOptions _options;

        public MetricsMiddleware(RequestDelegate next, MetricsClient metrics, MetricsMiddlewareOptions options)
        {
            _next = next;
            _metrics = metrics;
            _options = options;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var request = context.Request;
            // IdentifyRequest and Route are lambdas that read the context when called, not now, so
            // they see whatever endpoint or identity is set by then.
            var info = new HttpRequestInfo
            {
                Method = request.Method,
                Path = request.PathBase + request.Path,
                Host = request.Host.Value,
                Url = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}",
                Cookie = request.Headers.Cookie.ToString(),
                Headers = request.Headers.ToDictionary(x => x.Key, x => x.Value.ToString(), StringComparer.OrdinalIgnoreCase),
                RemoteIp = context.Connection.RemoteIpAddress?.ToString(),
                TrustProxy = _options.TrustProxy,
                IdentifyRequest = () => _options.IdentifyRequest?.Invoke(context),
                Route = () => (context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText
            };

            // Because this is a using declaration, the scope is disposed at method exit, after the
            // finally block's CompleteRequest call.
            using var requestScope = RequestScope.Begin(RequestScope.FromRequest(info));
            var started = Stopwatch.GetTimestamp();
            var failed = false;
            try
            {
                await _next(context).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failed = true;
                // Reported with source "middleware", then rethrown so outer handlers still see the
                // exception.
                _metrics.CaptureException(exception, null, null, false, "middleware");
                throw;
            }
            finally
            {
                // A failed request whose status is still below 400 is reported as 500. For
                // example, a default 200 becomes 500, while a 404 that was already set stays 404.
                _metrics.CompleteRequest(info, (failed && context.Response.StatusCode < 400) ? StatusCodes.Status500InternalServerError : context.Response.StatusCode, Stopwatch.GetElapsedTime(started).TotalMilliseconds, context.Response.ContentType, context.Response.ContentLength, _options.ExcludePaths);
            }
        }
    }
}
