/*
 * End-to-end tests that run a real app with the library against a loopback collector and check the
 * JSON events it receives. RunAsync starts the collector, points the app's ModeMetrics
 * configuration at it, sends the test's requests, then stops the app; most assertions read the
 * shared list after that.
 */
using System.Text.Json;
using Mode.Metrics.AspNetCore;
using Xunit;

namespace Mode.Metrics.Tests
{
    public sealed class MetricsTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the list starts empty; the collector's handler
        /// adds to it from its own threads, hence the locks.
        /// </summary>
        private readonly List<JsonElement> _received = new();

        // A real app joined to the library posts to a collector on loopback until it stops.
        private async Task RunAsync(Func<HttpClient, Task> requests, Action<MetricsMiddlewareOptions> middleware = null, Action<MetricsOptions> configure = null)
        {
            await using var collector = WebApplication.CreateSlimBuilder().Build();
            collector.MapPost("/", async (HttpRequest request) =>
            {
                var batch = await request.ReadFromJsonAsync<JsonElement[]>();
                lock (_received) _received.AddRange(batch);
            });
            // Port 0 lets the OS pick a free port; Urls gives the bound address after StartAsync.
            collector.Urls.Add("http://127.0.0.1:0");
            await collector.StartAsync();

            var builder = WebApplication.CreateSlimBuilder();
            builder.Configuration["ModeMetrics:Endpoint"] = collector.Urls.First();
            // One minute is far longer than any test, so no timed flush happens during one unless
            // code overrides the interval.
            builder.Configuration["ModeMetrics:FlushInterval"] = "00:01:00";
            builder.Services.AddModeMetrics(configure);
            await using var app = builder.Build();
            app.UseModeMetrics(middleware);
            app.MapGet("/items/{id}", (int id) => id);
            app.MapGet("/fail", string () => throw new InvalidOperationException("boom"));
            app.Urls.Add("http://127.0.0.1:0");
            await app.StartAsync();
            await requests(new HttpClient { BaseAddress = new Uri(app.Urls.First()) });
            await app.StopAsync();
        }

        /// <summary>
        /// Fails unless exactly one received event has the given type.
        /// </summary>
        private JsonElement Single(string type) => Assert.Single(_received, e => e.GetProperty("type").GetString() == type);

        [Fact]
        public async Task RequestsAreReportedWhenTheAppStops()
        {
            await RunAsync(async client =>
            {
                await client.GetAsync("/items/5");
                // Excluded by the case-insensitive "/health" prefix, so only the /items/5 event
                // arrives.
                await client.GetAsync("/HEALTH/live");
            }, o => o.ExcludePaths = new[] { "/health" });

            var request = Assert.Single(_received);
            // The route template is reported, not the concrete path /items/5.
            Assert.Equal("/items/{id}", request.GetProperty("route").GetString());
            Assert.Equal(200, request.GetProperty("status").GetInt32());
        }

        [Fact]
        public async Task AThrownRequestGivesAnExceptionAndA500()
        {
            await RunAsync(client => client.GetAsync("/fail?x=1"));

            Assert.Equal("boom", Single("exception").GetProperty("message").GetString());
            // The exception event carries the full URL, query string included.
            Assert.EndsWith("/fail?x=1", Single("exception").GetProperty("url").GetString());
            Assert.Equal(500, Single("request").GetProperty("status").GetInt32());
        }

        [Fact]
        public async Task ATrustedProxyNamesTheClientAndIdentifyRequestTheConsumer()
        {
            await RunAsync(client =>
            {
                client.DefaultRequestHeaders.Add("X-Forwarded-For", "203.0.113.7, 10.0.0.1");
                client.DefaultRequestHeaders.Add("X-User", "alice");
                return client.GetAsync("/items/5");
            }, o => { o.TrustProxy = true; o.IdentifyRequest = c => c.Request.Headers["X-User"]; });

            Assert.Equal("203.0.113.7", Single("request").GetProperty("ip").GetString());
            Assert.Equal("alice", Single("request").GetProperty("consumer").GetString());
        }

        [Fact]
        public async Task TheSectionConfiguresTheClientAndCodeWinsOverIt()
        {
            // The section gives the endpoint; only the interval set in code delivers the event
            // before the app stops.
            await RunAsync(async client =>
            {
                await client.GetAsync("/items/5");
                // Two seconds covers many 100 ms ticks; the assertion runs before StopAsync, so
                // only a timed flush can have delivered the event.
                await Task.Delay(2000);
                lock (_received) Assert.Single(_received);
            }, configure: o => o.FlushInterval = TimeSpan.FromMilliseconds(100));
        }
    }
}
