/*
 * Checks settings binding in process, and runs the built program as a child process through
 * dotnet, always pointing its install path at the test output folder. One test binds an INI file
 * plus switches and saves them back. The others read exit codes, standard output or error, and the
 * diagnostics log of the started program.
 */
using System.Diagnostics;
using Xunit;

namespace FailoverWatcher.Tests;

/// <summary>
/// Settings as src/Program.cs binds them, and starts of the built program.
/// </summary>
public class ProgramTests
{
    private static Process StartProgram(params string[] args)
    {
        // The install path override makes the child look for host configs in the output folder
        // rather than a real install.
        ProcessStartInfo startInfo = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "FailoverWatcher.dll"), "--InstallPathOverride", AppContext.BaseDirectory, .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        return Process.Start(startInfo)!;
    }

    [Fact]
    public void SettingsComeFromSwitchThenIniFileThenDefaultAndAreSavedToIniFile()
    {
        using Bench bench = new();
        string iniFile = Path.Combine(bench.Folder, "watcher.ini");
        // The INI file sets HostService and LocalSiteName in [System], and the poll interval in a
        // separate [FailoverDatabase] section.
        File.WriteAllText(iniFile, "[System]\nHostService=IniSvc\nLocalSiteName=IniSite\n[FailoverDatabase]\nPollIntervalMilliseconds=500\n");

        Settings settings = Bench.Configure(iniFile, ["--LocalSiteName", "SiteA", "--DryRun", "true"], out Gemstone.Configuration.Settings rootSettings);

        // LocalSiteName comes from the switch, overriding IniSite; HostService and the 500 ms
        // interval come from the INI file; DryRun comes from its switch.
        Assert.Equal(("IniSvc", "SiteA", 500, true), (settings.HostService, settings.LocalSiteName, settings.PollIntervalMilliseconds, settings.DryRun));
        Assert.Equal((30, true), (settings.ServiceStopTimeoutSeconds, settings.ServiceControlEnabled));
        Assert.Equal("Site", settings.SiteTableName);

        rootSettings.Save(true, false);

        string[] lines = File.ReadAllLines(iniFile);
        // Saving adds the [Diagnostics] section, keeping the order System, FailoverDatabase,
        // Diagnostics.
        Assert.Equal(["[System]", "[FailoverDatabase]", "[Diagnostics]"], lines.Where(line => line.StartsWith('[')));
        // Every defined setting is written, including defaults never present in the file, giving
        // 24 uncommented key lines.
        Assert.Equal(24, lines.Count(line => line.Contains('=') && !line.StartsWith(';')));
        // The switch value SiteA is not persisted; the file keeps the INI value.
        Assert.Contains("LocalSiteName=IniSite", lines);
        Assert.Contains("PollIntervalMilliseconds=500", lines);
        Assert.Contains("ServiceStopTimeoutSeconds=30", lines);
        // Setting descriptions are written as ";" comment lines.
        Assert.Contains("; Site name identifying the control center where this watcher instance is running -- required", lines);
    }

    [Theory]
    [InlineData("Setting \"LocalSiteName\" is required", "--LocalSiteName", "")]
    [InlineData("Settings \"FieldConnectionString\" and \"PeerConnectionString\" must differ", "--FieldConnectionString", " data source=PEER ")]
    [InlineData("Setting \"PollIntervalMilliseconds\" must be at least 100", "--PollIntervalMilliseconds", "99")]
    public void InvalidSettingsEndProgramWithExitCodeOne(string error, string name, string value)
    {
        // The diagnostics log is written at once, where the console's queue may not be flushed before the exit
        string logFile = Path.Combine(AppContext.BaseDirectory, "Logs", "FailoverWatcher.log");

        // Deleting an old log ensures the assertion reads only this run's output.
        if (File.Exists(logFile))
            File.Delete(logFile);

        using Process program = StartProgram("--LocalSiteName", "SiteA", "--PeerConnectionString", "Data Source=peer", name, value);

        Assert.True(program.WaitForExit(30000));
        Assert.Equal(1, program.ExitCode);
        Assert.Contains($"[Critical] FailoverWatcher.ServiceHost: Fatal failover watcher error: {error}", File.ReadAllText(logFile));
    }

    [Fact]
    public void SecondInstanceIsRefused()
    {
        using Process first = StartProgram("--LocalSiteName", "SiteA", "--ServiceControlEnabled", "false", "--DataProviderString", "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection", "--ConnectionString", "Data Source=missing.db; Mode=ReadWrite");

        try
        {
            // Blocks until the first instance reports polling, so it already holds the
            // single-instance guard when the second starts.
            while (!first.StandardOutput.ReadLine()!.Contains("Polling"))
            {
            }

            using Process second = StartProgram("--LocalSiteName", "SiteA");

            Assert.True(second.WaitForExit(30000));
            Assert.Equal(1, second.ExitCode);
            Assert.Contains("Another instance", second.StandardError.ReadToEnd());
        }
        finally
        {
            // Killed in finally so the first process never outlives the test, whatever the
            // assertions did.
            first.Kill();
        }
    }
}
