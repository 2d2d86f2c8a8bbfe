/*
 * Exercises single rules directly, without the polling loop: role detection and connection string
 * rewriting in host configs, how the cache and install paths are resolved, the list of config
 * apps, and truncation of history records written to the bench database.
 */
using ToolsCommon;
using Xunit;

namespace FailoverWatcher.Tests;

/// <summary>
/// The rules that config file updates and history records rest on.
/// </summary>
public class RulesTests
{
    [Fact]
    public void RoleMatchesConnectionStringIgnoringCaseAndOuterSpace()
    {
        using Bench bench = new();
        ConfigFileUpdater updater = new(bench.Configure(), bench.Logger<ConfigFileUpdater>());

        // Matching trims outer spaces and ignores case.
        Assert.Equal(FailoverRole.Field, updater.GetRoleForConnectionString("  DATA SOURCE=FIELD "));
        Assert.Equal(FailoverRole.Peer, updater.GetRoleForConnectionString("data source=peer"));
        Assert.Equal(FailoverRole.Unknown, updater.GetRoleForConnectionString("Data Source=other"));
        // The current role is read from the host config, which the bench wrote with the peer
        // string.
        Assert.Equal(FailoverRole.Peer, updater.GetCurrentRole());
        // Unknown has no connection string, so asking for one throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => updater.GetConnectionStringForRole(FailoverRole.Unknown));
    }

    [Fact]
    public void UpdateRewritesOnlyTheValueAndLeavesFileWithoutSettingUntouched()
    {
        using Bench bench = new();
        ConfigFileUpdater updater = new(bench.Configure(), bench.Logger<ConfigFileUpdater>());
        // "ConnectionString" appears only as the setting name in this text, so the Manager config
        // ends up without the setting.
        string noSetting = Bench.PeerConfig.Replace("ConnectionString", "OtherSetting");
        File.WriteAllText(Path.Combine(bench.InstallPath, "Manager.exe.config"), noSetting);

        updater.UpdateConnectionString("HostSvc", "Data Source=field");

        Assert.Equal(Bench.PeerConfig.Replace("Data Source=peer", "Data Source=field"), bench.ConfigText("HostSvc"));
        // The backup keeps the text as it was before the rewrite.
        Assert.Equal(Bench.PeerConfig, File.ReadAllText(Path.Combine(bench.InstallPath, "HostSvc.exe.config.bak")));
        Assert.Throws<InvalidOperationException>(() => updater.UpdateConnectionString("Manager", "Data Source=field"));
        Assert.Equal(noSetting, bench.ConfigText("Manager"));
        // A refused update leaves the file unchanged and writes no backup.
        Assert.False(File.Exists(Path.Combine(bench.InstallPath, "Manager.exe.config.bak")));
        Assert.Throws<FileNotFoundException>(() => updater.UpdateConnectionString("Missing", "Data Source=field"));
        // Rewrites leave no temporary files behind, whether they succeed or fail.
        Assert.Empty(Directory.GetFiles(bench.InstallPath, "*.tmp"));
    }

    [Fact]
    public void CachePathIsOverrideElseHostSettingResolvedAgainstInstallPathElseDefault()
    {
        using Bench bench = new();
        Settings settings = bench.Configure();
        ConfigFileUpdater updater = new(settings, bench.Logger<ConfigFileUpdater>());
        string hostConfig = Path.Combine(bench.InstallPath, "HostSvc.exe.config");

        // With no cache setting in the host config, the default is ConfigurationCache under the
        // install path.
        Assert.Equal(Path.Combine(bench.InstallPath, "ConfigurationCache"), updater.GetConfigurationCachePath());

        File.WriteAllText(hostConfig, Bench.PeerConfig.Replace("name=\"SystemName\" value=\"FAST\"", "name=\"ConfigurationCachePath\" value=\"Cache\""));
        // A relative value is resolved against the install path.
        Assert.Equal(Path.Combine(bench.InstallPath, "Cache"), updater.GetConfigurationCachePath());

        File.WriteAllText(hostConfig, Bench.PeerConfig.Replace("name=\"SystemName\" value=\"FAST\"", $"name=\"ConfigurationCachePath\" value=\"{bench.Folder}\""));
        Assert.Equal(bench.Folder, updater.GetConfigurationCachePath());

        // The updater reads settings when called, so changing the property afterwards still takes
        // effect and the override beats the host setting.
        settings.ConfigurationCachePathOverride = "/override";
        Assert.Equal("/override", updater.GetConfigurationCachePath());
    }

    [Fact]
    public void InstallPathIsOverrideElseDefaultOffWindows()
    {
        using Bench bench = new();

        // A whitespace-only override counts as unset, so DefaultInstallPath is used.
        Assert.Equal(bench.Folder, HostService.GetInstallPath(bench.Configure("--InstallPathOverride", " ", "--DefaultInstallPath", bench.Folder)));
    }

    [Fact]
    public void ConfigAppsPutHostServiceFirstAndSkipBlanksAndRepeats()
    {
        using Bench bench = new();

        // "a; ;hostsvc;b;A;" splits into a, blank, hostsvc, b, A and an empty entry; blanks are
        // dropped, hostsvc repeats HostSvc and A repeats a (ignoring case), and HostSvc leads,
        // giving HostSvc, a, b.
        Assert.Equal(["HostSvc", "a", "b"], bench.Configure("--AdditionalConfigApps", "a; ;hostsvc;b;A;").GetConfigApps());
    }

    [Fact]
    public void HistoryRecordTruncatesValuesAndStoresNullPreviousActive()
    {
        using Bench bench = new();
        // ChangedBy embeds the system name, so a 200-character name pushes it past its limit.
        FailoverDatabase database = new(bench.Configure("--SystemName", new string('s', 200)), bench.Logger<FailoverDatabase>());

        database.AddHistoryRecord(null, new string('n', 100), new string('r', 600));

        object?[] row = bench.Sql("SELECT PreviousActive, length(NewActive), length(ChangedBy), length(Reason) FROM FailoverHistory").Single();
        // Truncation limits are 64 for NewActive, 128 for ChangedBy and 512 for Reason; the null
        // previous site is stored as NULL.
        Assert.Equal([null, 64L, 128L, 512L], row);
    }
}
