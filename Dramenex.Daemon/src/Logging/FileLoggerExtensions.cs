using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;

namespace Dramenex.Daemon.Logging;

/// <summary>
/// DI / builder extensions for the file logger.
/// </summary>
public static class FileLoggerExtensions
{
    /// <summary>
    /// Registers the file logger with <see cref="ILoggingBuilder"/>. The provider reads
    /// <see cref="FileLoggerOptions"/> from <c>Dramenex:Logging:File</c> (when present in
    /// configuration) and falls back to defaults otherwise.
    /// </summary>
    public static ILoggingBuilder AddDramenexFileLogger(
        this ILoggingBuilder builder,
        IConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Enables per-provider configuration under Logging, which RegisterProviderOptions below
        // relies on.
        builder.AddConfiguration();
        // TryAdd keeps any TimeProvider already registered, such as a test clock, and the provider
        // receives it through DI.
        builder.Services.TryAddSingleton(TimeProvider.System);
        if (configuration is not null)
        {
            builder.Services.Configure<FileLoggerOptions>(
                configuration.GetSection(FileLoggerOptions.SectionName));
        }
        else
        {
            // With no configuration passed, the section is bound from whatever IConfiguration the
            // container resolves when the options are first read.
            builder.Services.AddOptions<FileLoggerOptions>()
                .Configure<IConfiguration>((opts, cfg) =>
                    cfg.GetSection(FileLoggerOptions.SectionName).Bind(opts));
        }

        // TryAddEnumerable keeps a second call from registering a second provider and a second
        // sink.
        builder.Services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ILoggerProvider, FileLoggerProvider>());
        // Also binds FileLoggerOptions from the provider's own section under Logging, aliased
        // "File".
        LoggerProviderOptions.RegisterProviderOptions<FileLoggerOptions, FileLoggerProvider>(builder.Services);
        return builder;
    }
}
