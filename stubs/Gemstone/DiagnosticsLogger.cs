// Stand-in for the maker's Gemstone.Diagnostics library, which is not served: only the members this
// program calls, written from its callers. Log entries are appended to a file in the folder that the
// LogPath setting names.
using System.Reflection;
using Gemstone.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gemstone.Diagnostics;

/// <summary>
/// Defines the diagnostics logging settings.
/// </summary>
public static class DiagnosticsLogger
{
    private static dynamic? s_section;

    /// <summary>
    /// Gets the folder where log files are written.
    /// </summary>
    internal static string LogPath => FilePath.GetAbsolutePath((string?)s_section?.LogPath ?? "Logs");

    /// <summary>
    /// Defines the diagnostics logging settings in the given category.
    /// </summary>
    public static void DefineSettings(Configuration.Settings settings, string settingsCategory)
    {
        s_section = settings[settingsCategory];

        s_section.LogPath = (
            "Logs", "Path of the folder where diagnostic log files are written -- relative paths are resolved against the program folder");
    }
}

/// <summary>
/// Writes each log entry to a log file in the folder of <see cref="DiagnosticsLogger.LogPath"/>.
/// </summary>
public sealed class DiagnosticsLoggerProvider : ILoggerProvider
{
    private readonly StreamWriter m_writer;

    public DiagnosticsLoggerProvider()
    {
        string logPath = Directory.CreateDirectory(DiagnosticsLogger.LogPath).FullName;
        m_writer = new StreamWriter(Path.Combine(logPath, $"{Assembly.GetEntryAssembly()?.GetName().Name}.log"), true) { AutoFlush = true };
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        lock (m_writer)
            m_writer.Dispose();
    }

    private void Write(string entry)
    {
        lock (m_writer)
            m_writer.WriteLine(entry);
    }

    private sealed class FileLogger(DiagnosticsLoggerProvider provider, string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {categoryName}: {formatter(state, exception)}{(exception is null ? "" : $"{Environment.NewLine}{exception}")}");
        }
    }
}

/// <summary>
/// Extends <see cref="ILoggingBuilder"/> with diagnostics logging.
/// </summary>
public static class LoggingBuilderExtensions
{
    /// <summary>
    /// Adds the <see cref="DiagnosticsLoggerProvider"/>.
    /// </summary>
    public static ILoggingBuilder AddGemstoneDiagnostics(this ILoggingBuilder builder)
    {
        builder.Services.AddSingleton<ILoggerProvider, DiagnosticsLoggerProvider>();
        return builder;
    }
}
