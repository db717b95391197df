/*
 * Keeps the request being handled in an async-local slot, so code that has no request at hand,
 * such as CaptureException, can still read it.
 */
namespace Mode.Metrics
{
    public sealed class RequestScope
    {
        // AsyncLocal keeps each request's scope to its own async flow.
        private static readonly AsyncLocal<RequestScope?> _current = new();

        private RequestScope(HttpRequestInfo request)
        {
            Request = request;
        }

        public static RequestScope? Current => _current.Value;

        public HttpRequestInfo Request { get; }

        public static RequestScope FromRequest(HttpRequestInfo request) => new(request);

        /// <summary>
        /// Disposing the handle puts back the previous scope, so nested scopes unwind correctly
        /// when disposed in reverse order.
        /// </summary>
        public static IDisposable Begin(RequestScope scope)
        {
            var previous = _current.Value;
            _current.Value = scope;
            return new Restore(previous);
        }

        private sealed class Restore(RequestScope? previous) : IDisposable
        {
            public void Dispose() => _current.Value = previous;
        }
    }
}
