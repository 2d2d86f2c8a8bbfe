using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.Debug;
using Microsoft.Extensions.Logging.EventLog;

namespace FailoverWatcher;

internal class Program
{
    /// <summary>Service name of the failover watcher.</summary>
    public const string ServiceName = "FailoverWatcher";

    private static void Main(string[] args)
    {
        // The BaseDirectory prefix isolates separate installs from each other while preventing a second
        // simultaneous instance of the same watcher pointed at the same install.
        using Mutex mutex = InterprocessLock.GetNamedMutex(AppContext.BaseDirectory + typeof(Program).Assembly.GetName().Name, true);

        bool acquired;

        try
        {
            // A zero timeout tests the mutex without waiting, so a second instance exits at once
            // instead of blocking.
            acquired = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An AbandonedMutexException still grants ownership to this thread, which is why the
            // release in the finally block stays valid.
            acquired = true;   // a crashed prior instance abandoned the mutex -- safe to take over
        }

        if (!acquired)
        {
            Console.Error.WriteLine("ERROR: Another instance of the openPDC Failover Watcher is already running for this installation; only one instance may run at a time.");
            // Exit code 1 lets a service manager or script tell a refused duplicate start from a
            // normal shutdown.
            Environment.Exit(1);
            return;
        }

        try
        {
            Run(args);
        }
        finally
        {
            // The mutex is released on the thread that acquired it; Run blocks on this same thread
            // until the host stops.
            mutex.ReleaseMutex();
        }
    }

    private static void Run(string[] args)
    {
        // Settings are read and written through the INI file only, with SQLite storage turned off.
        Gemstone.Configuration.Settings rootSettings = new()
        {
            INIFile = ConfigurationOperation.ReadWrite,
            SQLite = ConfigurationOperation.Disabled
        };

        // Sections have to be defined before Bind so that command-line switch mappings and
        // defaults exist for these categories.
        Settings.DefineSettings(rootSettings, "System");
        DiagnosticsLogger.DefineSettings(rootSettings, "Diagnostics");

        rootSettings.Bind(new ConfigurationBuilder()
            .ConfigureGemstoneDefaults(rootSettings)
            .AddCommandLine(args, rootSettings.SwitchMappings)
            .Build());

        // Created after Bind so it reflects the bound configuration; the same instance is shared
        // by every service registered below.
        Settings settings = new();

        HostApplicationBuilder builder = new(new HostApplicationBuilderSettings
        {
            Args = args,
            ApplicationName = ServiceName,
            DisableDefaults = true
        });

        // BackgroundService host service pattern in .NET Core: https://learn.microsoft.com/en-us/dotnet/core/extensions/windows-service
        builder.Services.AddWindowsService(options => options.ServiceName = ServiceName);

        // Register settings and services to build the failover watcher:
        builder.Services.AddSingleton(settings);
        // Factory registrations pass in this exact settings instance and a typed logger, because
        // these constructors take a plain ILogger that the container would not supply by itself.
        builder.Services.AddSingleton(provider => new FailoverDatabase(settings, provider.GetRequiredService<ILogger<FailoverDatabase>>()));
        builder.Services.AddSingleton(provider => new ConfigFileUpdater(settings, provider.GetRequiredService<ILogger<ConfigFileUpdater>>()));
        builder.Services.AddSingleton(provider => new ServiceOperations(settings, provider.GetRequiredService<ILogger<ServiceOperations>>()));
        builder.Services.AddSingleton(provider => new RoleSwitcher(settings,
            provider.GetRequiredService<FailoverDatabase>(),
            provider.GetRequiredService<ConfigFileUpdater>(),
            provider.GetRequiredService<ServiceOperations>(),
            provider.GetRequiredService<ILogger<RoleSwitcher>>()));
        builder.Services.AddHostedService<ServiceHost>();

        ConfigureLogging(builder.Logging);

        builder.Build().Run();

        // Saving after the host stops writes any defaults that were added to the INI file; nothing
        // is saved if Run throws.
        rootSettings.Save(true, false);
    }

    private static void ConfigureLogging(ILoggingBuilder builder)
    {
        // Remove default logging providers, they can be re-added if needed:
        builder.ClearProviders();
        builder.SetMinimumLevel(LogLevel.Information);

        // Add filter rules for common categories that can be either too noisy or out of scope:
        builder.AddFilter("Microsoft", LogLevel.Warning);
        // Set to Error so the host's routine start and stop messages stay out of the logs.
        builder.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Error);
        builder.AddFilter<DebugLoggerProvider>("", LogLevel.Debug);
        // Trace lets the diagnostics provider record everything, even below the global Information
        // minimum.
        builder.AddFilter<DiagnosticsLoggerProvider>("", LogLevel.Trace);

        // Add console logging (errors and above go to standard error):
        builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Error);

        // Add debug logging:
        builder.AddDebug();

        // Add diagnostics logging:
        builder.AddGemstoneDiagnostics();

        // Check if running on Windows platform and add Windows specific logging:
        if (OperatingSystem.IsWindows())
        {
            // Add Windows event log logging filter rule:
            builder.AddFilter<EventLogLoggerProvider>("Application", LogLevel.Warning);

            // Add Windows event log logging:
            builder.AddEventLog();
        }
    }
}
