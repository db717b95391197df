/*
 * Registers a metrics client and a hosted service that shuts the client down when the application
 * stops, and adds request middleware to the pipeline. The client is built from options bound from
 * the "ModeMetrics" configuration section and then adjusted by any caller delegate. The hosted
 * service starts shutdown as soon as the host signals stopping, and StopAsync waits on that same
 * shutdown task.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Mode.Metrics.AspNetCore
{
    public static class MetricsExtensions
    {
        public static IServiceCollection AddModeMetrics(this IServiceCollection services, Action<MetricsOptions>? configure = null)
        {
            // This is registered before the caller's delegate, and options actions run in
            // registration order, so the delegate's values override bound configuration.
            services.AddOptions<MetricsOptions>().Configure<IConfiguration>((options, configuration) => configuration.GetSection("ModeMetrics").Bind(options));
            if (configure != null) services.Configure(configure);
            // TryAdd keeps any MetricsClient registered earlier, and options are read once, when
            // the singleton is first resolved.
            services.TryAddSingleton(sp => new MetricsClient(sp.GetRequiredService<IOptions<MetricsOptions>>().Value));
            services.AddHostedService<MetricsLifetime>();
            return services;
        }

        public static IApplicationBuilder UseModeMetrics(this IApplicationBuilder app, Action<MetricsMiddlewareOptions>? configure = null)
        {
            var options = new MetricsMiddlewareOptions();
            configure?.Invoke(options);
            return app.UseMiddleware<MetricsMiddleware>(options);
        }
    }

    internal sealed class MetricsLifetime : IHostedService, IDisposable
    {
        private readonly MetricsClient _metrics;
        private readonly IHostApplicationLifetime _lifetime;
        private IDisposable? _stopping;
        private Task? _shutdown;

        public MetricsLifetime(MetricsClient metrics, IHostApplicationLifetime lifetime)
        {
            _metrics = metrics;
            _lifetime = lifetime;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Shutdown starts on the stopping signal, and the stored task lets StopAsync await it
            // instead of starting a second shutdown.
            _stopping = _lifetime.ApplicationStopping.Register(() => _shutdown = _metrics.ShutdownAsync());
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Shutdown is started here if stopping never fired. WaitAsync gives up when the
                // host's stop token cancels, and any failure is swallowed so host stop proceeds.
                await (_shutdown ?? _metrics.ShutdownAsync()).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Unregisters the stopping callback.
            _stopping?.Dispose();
        }
    }
}
