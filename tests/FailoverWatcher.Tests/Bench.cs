/*
 * Builds a throwaway install folder and SQLite coordination database for the watcher tests, then
 * wires settings and watcher services together as the program does. The constructor writes two
 * host configs in the Peer role and three cache files, runs the schema script, and seeds three
 * sites, of which only SiteB is active and not deprecated. Configure binds command-line switches
 * over an INI file and defaults. CreateWatcher builds the services, whose loggers all feed one
 * shared queue that Until and UntilLogged poll. Dispose removes the folder.
 */
using System.Collections.Concurrent;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FailoverWatcher.Tests;

/// <summary>
/// A temporary install folder with host configs in the Peer role and a coordination database made from the
/// shipped schema, where SiteB is active; builds settings and the watcher as the program joins them.
/// </summary>
public sealed class Bench : IDisposable
{
    /// <summary>
    /// Tests compare whole files against this text after a Replace, so the untouched
    /// description="kept" attribute and the SystemName entry show that only the connection string
    /// value was rewritten.
    /// </summary>
    public const string PeerConfig = """
        <?xml version="1.0" encoding="utf-8"?>
        <configuration>
          <categorizedSettings>
            <systemSettings>
              <add name="ConnectionString" value="Data Source=peer" description="kept" />
              <add name="SystemName" value="FAST" />
            </systemSettings>
          </categorizedSettings>
        </configuration>
        """;

    /// <summary>
    /// Created when the bench is constructed, under a unique temporary name, so parallel or
    /// leftover runs never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("failover").FullName;
    public string InstallPath => Path.Combine(Folder, "inst");
    public string Database => Path.Combine(Folder, "watch.db");
    /// <summary>
    /// Settable so service-control tests can use a unique process name, but the constructor still
    /// writes HostSvc.exe.config, which those tests rename.
    /// </summary>
    public string HostService { get; set; } = "HostSvc";
    /// <summary>
    /// Concurrent because the watcher logs from its background loop while the test thread
    /// enumerates the queue.
    /// </summary>
    public ConcurrentQueue<string> Log { get; } = new();

    public Bench()
    {
        // Also creates the inst folder that holds the host configs.
        Directory.CreateDirectory(Path.Combine(InstallPath, "ConfigurationCache"));
        File.WriteAllText(Path.Combine(InstallPath, "HostSvc.exe.config"), PeerConfig);
        File.WriteAllText(Path.Combine(InstallPath, "Manager.exe.config"), PeerConfig);

        // After a switch, the two SystemConfiguration files are expected to be deleted and
        // Other.xml to stay.
        foreach (string file in new[] { "SystemConfiguration.xml", "SystemConfiguration.bin", "Other.xml" })
            File.WriteAllText(Path.Combine(InstallPath, "ConfigurationCache", file), "cache");

        // The schema script is read from the test output folder.
        Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "FailoverDatabase.sql")));
        // SiteC has Status 1 but is deprecated, so tests expect it never to count as active;
        // setting every Status to 1 therefore reports two active sites.
        Sql("INSERT INTO Site (Name, Status, Deprecated) VALUES ('SiteA', 0, 0), ('SiteB', 1, 0), ('SiteC', 1, 1)");
    }

    public string ConfigText(string app) => File.ReadAllText(Path.Combine(InstallPath, $"{app}.exe.config"));

    /// <summary>
    /// Opens a fresh unpooled connection per call, so no handle stays open between calls; the
    /// database file can then be moved away or deleted. Statements that return no rows give an
    /// empty list.
    /// </summary>
    public List<object?[]> Sql(string sql)
    {
        using SqliteConnection connection = new($"Data Source={Database}; Pooling=False");
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        using SqliteDataReader reader = command.ExecuteReader();
        List<object?[]> rows = [];

        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());

        return rows;
    }

    /// <summary>
    /// Defines, binds and creates the settings as src/Program.cs does, with bench switches before <paramref name="args"/>.
    /// </summary>
    public Settings Configure(params string[] args) => Configure(Path.Combine(Folder, "watcher.ini"),
    [
        "--LocalSiteName", "SiteA", "--HostService", HostService, "--AdditionalConfigApps", "Manager",
        "--InstallPathOverride", InstallPath, "--FieldConnectionString", "Data Source=field", "--PeerConnectionString", "Data Source=peer",
        "--DataProviderString", "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection",
        "--ConnectionString", $"Data Source={Database}; Mode=ReadWrite; Pooling=False", "--PollIntervalMilliseconds", "100",
        "--SwitchRetrySeconds", "0", "--ConnectionLossWarningSeconds", "1", "--ServiceControlEnabled", "false", .. args
    ], out _);

    /// <summary>
    /// Values resolve as switch, then INI file, then default. Because the command-line provider
    /// keeps the last value for a repeated key, caller arguments appended after the bench switches
    /// win, e.g. a later "--ServiceControlEnabled true" overrides the bench's false.
    /// </summary>
    public static Settings Configure(string iniFile, string[] args, out Gemstone.Configuration.Settings rootSettings)
    {
        // The INI store is read-write so Save can write it back; the SQLite settings store is off.
        rootSettings = new() { INIFile = ConfigurationOperation.ReadWrite, SQLite = ConfigurationOperation.Disabled, INIFilePath = iniFile };
        Settings.DefineSettings(rootSettings, "System");
        DiagnosticsLogger.DefineSettings(rootSettings, "Diagnostics");

        // The command line is added last, so its switches override everything from the Gemstone
        // defaults.
        rootSettings.Bind(new ConfigurationBuilder()
            .ConfigureGemstoneDefaults(rootSettings)
            .AddCommandLine(args, rootSettings.SwitchMappings)
            .Build());

        // The returned object is expected to carry the values bound just above, so binding has to
        // come first.
        return new Settings();
    }

    /// <summary>
    /// Builds the watcher's services as src/Program.cs registers them, logging to <see cref="Log"/>.
    /// </summary>
    public ServiceHost CreateWatcher(Settings settings)
    {
        FailoverDatabase database = new(settings, Logger<FailoverDatabase>());
        ConfigFileUpdater configUpdater = new(settings, Logger<ConfigFileUpdater>());
        ServiceOperations serviceOperations = new(settings, Logger<ServiceOperations>());
        // RoleSwitcher needs the other three services, so they are built before it.
        RoleSwitcher roleSwitcher = new(settings, database, configUpdater, serviceOperations, Logger<RoleSwitcher>());
        return new ServiceHost(Logger<ServiceHost>(), settings, database, configUpdater, serviceOperations, roleSwitcher);
    }

    /// <summary>
    /// Each logger records entries as "Level: message", which is why tests can match prefixes such
    /// as "Warning:".
    /// </summary>
    public ILogger<T> Logger<T>() => new RecordingLogger<T>(Log);

    /// <summary>
    /// Waits until <paramref name="condition"/> holds, failing after 20 seconds.
    /// </summary>
    public void Until(Func<bool> condition, string what)
    {
        // On timeout the whole log is put in the failure message to show what the watcher did.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);

        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail($"Timed out waiting for {what}; log:{Environment.NewLine}{string.Join(Environment.NewLine, Log)}");

            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Any entry anywhere in the log matches, including ones written before the call, so waiting
    /// again for an already logged text returns at once.
    /// </summary>
    public void UntilLogged(string text) => Until(() => Log.Any(entry => entry.Contains(text)), $"\"{text}\"");

    public void Dispose()
    {
        // Pools are cleared so no cached connection keeps the database file open while the folder
        // is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    private sealed class RecordingLogger<T>(ConcurrentQueue<string> log) : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// The exception is handed only to the formatter and is not appended separately.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            log.Enqueue($"{logLevel}: {formatter(state, exception)}");
    }
}
