/*
 * Minimal API host wired to the metrics library: paths under /health are excluded, forwarded
 * client addresses are trusted, and the X-User header names each consumer.
 */
using Mode.Metrics.AspNetCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddModeMetrics();
var app = builder.Build();
app.UseModeMetrics(o =>
{
    o.ExcludePaths = new[] { "/health" };
    o.TrustProxy = true;
    o.IdentifyRequest = context => context.Request.Headers["X-User"];
});
app.MapGet("/items/{id}", (int id) => new { id });
app.MapGet("/health", () => "ok");
app.MapGet("/fail", string () => throw new InvalidOperationException("Something failed"));
app.Run();
