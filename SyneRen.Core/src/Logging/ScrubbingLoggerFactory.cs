using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SyneRen.Core.Logging;

/// <summary>
/// ILoggerFactory decorator that wraps every ILogger it vends with
/// <see cref="ScrubbingLogger"/>.  If all ILogger instances in the application come
/// through this factory, no log message can bypass the scrubber by calling the inner
/// sink directly.
///
/// Usage:
/// <code>
///   var safeFactory = new ScrubbingLoggerFactory(rawFactory);
/// </code>
/// </summary>
public sealed class ScrubbingLoggerFactory : ILoggerFactory
{
    private readonly ILoggerFactory _inner;

    public ScrubbingLoggerFactory(ILoggerFactory inner) => _inner = inner;

    /// <summary>
    /// Every logger is wrapped, so loggers created through this factory always pass output through
    /// Scrub.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => new ScrubbingLogger(_inner.CreateLogger(categoryName), categoryName);

    /// <inheritdoc />
    public void AddProvider(ILoggerProvider provider) => _inner.AddProvider(provider);

    /// <summary>
    /// Disposing this factory disposes the inner factory and its providers.
    /// </summary>
    public void Dispose() => _inner.Dispose();

    // ── DI registration helper ────────────────────────────────────────────────

    /// <summary>
    /// Registers a singleton <see cref="ILoggerFactory"/> as a
    /// <see cref="ScrubbingLoggerFactory"/> that wraps all registered
    /// <see cref="ILoggerProvider"/> instances.
    ///
    /// Call once during service registration, after all providers are registered.
    /// </summary>
    public static IServiceCollection Register(IServiceCollection services)
    {
        // Registered as a factory delegate, so providers are resolved on first use of
        // ILoggerFactory, not at registration time.
        services.AddSingleton<ILoggerFactory>(sp =>
        {
            // A new LoggerFactory has no filter options, so only each provider's own filtering
            // applies.
            var lf = new LoggerFactory();
            foreach (var provider in sp.GetServices<ILoggerProvider>())
                lf.AddProvider(provider);
            return new ScrubbingLoggerFactory(lf);
        });
        return services;
    }
}
