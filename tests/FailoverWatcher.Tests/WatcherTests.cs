/*
 * Runs the full watcher against the bench database with service control off and drives it only by
 * changing the Site table. Each test waits for log lines, then checks host configs, backups, cache
 * files and history rows. Watch starts the host, waits until polling begins, runs the test's steps
 * and always stops the host.
 */
using Xunit;

namespace FailoverWatcher.Tests;

/// <summary>
/// The watcher polling a SQLite coordination database made from the shipped schema, in bench mode.
/// </summary>
public class WatcherTests
{
    private static async Task Watch(Bench bench, Settings settings, Action jobs)
    {
        ServiceHost watcher = bench.CreateWatcher(settings);
        await watcher.StartAsync(CancellationToken.None);

        try
        {
            // Steps run only after polling has begun, so table changes are seen as changes against
            // a running watcher.
            bench.UntilLogged("Polling \"Site\"");
            jobs();
        }
        finally
        {
            await watcher.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task ActiveSiteMovesSwitchRoleToFieldAndBackToPeer()
    {
        using Bench bench = new();

        await Watch(bench, bench.Configure(), () =>
        {
            // SiteB is active at start, matching the Peer config, so no switch happens.
            bench.UntilLogged("local role Peer is correct");
            // SiteA becomes the only active site; SiteB and SiteC get Status 0.
            bench.Sql("UPDATE Site SET Status = (Name = 'SiteA'), StatusUpdatedBy = 'ops'");
            bench.UntilLogged("FAILOVER COMPLETE: Local role is now Field");

            foreach (string app in new[] { "HostSvc", "Manager" })
            {
                Assert.Equal(Bench.PeerConfig.Replace("Data Source=peer", "Data Source=field"), bench.ConfigText(app));
                Assert.Equal(Bench.PeerConfig, File.ReadAllText(Path.Combine(bench.InstallPath, $"{app}.exe.config.bak")));
            }

            // Only the SystemConfiguration cache files are removed.
            Assert.Equal(["Other.xml"], Directory.GetFiles(Path.Combine(bench.InstallPath, "ConfigurationCache")).Select(Path.GetFileName));

            bench.Sql("UPDATE Site SET Status = (Name = 'SiteB')");
            bench.UntilLogged("FAILOVER COMPLETE: Local role is now Peer");
            Assert.Contains("Data Source=peer", bench.ConfigText("HostSvc"));
        });

        List<object?[]> history = bench.Sql("SELECT PreviousActive, NewActive, ChangedBy, Reason, ChangedAt FROM FailoverHistory");
        Assert.Equal(2, history.Count);
        // ChangedBy has the form "FailoverWatcher/<SystemName>@<machine>".
        Assert.Equal(["SiteB", "SiteA", $"FailoverWatcher/FAST@{Environment.MachineName}"], history[0][..3]);
        Assert.StartsWith("HostSvc (FAST) role switch Peer -> Field completed", (string)history[0][3]!);
        Assert.Equal(["SiteA", "SiteB"], history[1][..2]);
        Assert.NotNull(history[1][4]);
    }

    [Fact]
    public async Task NoOrSeveralActiveSitesRaiseAlarmAndChangeNothing()
    {
        using Bench bench = new();

        await Watch(bench, bench.Configure(), () =>
        {
            bench.Sql("UPDATE Site SET Status = 0");
            bench.UntilLogged("ALARM: Site table \"Site\" reports NO active site");
            // Every Status is 1, yet only two sites are reported because deprecated SiteC is
            // excluded.
            bench.Sql("UPDATE Site SET Status = 1");
            bench.UntilLogged("reports 2 active sites (\"SiteA\", \"SiteB\")");
            Assert.Equal(Bench.PeerConfig, bench.ConfigText("HostSvc"));
            Assert.Empty(bench.Sql("SELECT * FROM FailoverHistory"));

            bench.Sql("UPDATE Site SET Status = (Name = 'SiteB')");
            bench.UntilLogged("anomaly cleared -- exactly one active site (\"SiteB\")");
        });
    }

    [Fact]
    public async Task UnreachableDatabaseWarnsThenAlarmsThenRecovers()
    {
        using Bench bench = new();

        await Watch(bench, bench.Configure(), () =>
        {
            // With Mode=ReadWrite the missing file is not recreated, so polls fail; the one-second
            // loss setting turns the warning into an alarm quickly.
            File.Move(bench.Database, bench.Database + ".away");
            bench.UntilLogged("Warning: Failover coordination database poll failed");
            bench.UntilLogged("ALARM: Failover coordination database unreachable");
            File.Move(bench.Database + ".away", bench.Database);
            bench.UntilLogged("Failover coordination database reachable again");
        });
    }

    [Fact]
    public async Task DryRunChangesNoFileAndRecordsSimulation()
    {
        using Bench bench = new();

        // SystemName SLOW is expected inside the simulated history reason.
        await Watch(bench, bench.Configure("--DryRun", "true", "--SystemName", "SLOW"), () =>
        {
            bench.Sql("UPDATE Site SET Status = (Name = 'SiteA')");
            // A dry run logs no completion line to wait for, so the history row is awaited
            // instead.
            bench.Until(() => bench.Sql("SELECT Reason FROM FailoverHistory").Count > 0, "a history row");
        });

        Assert.StartsWith("[DRY RUN] HostSvc (SLOW) role switch Peer -> Field simulated", (string)bench.Sql("SELECT Reason FROM FailoverHistory")[0][0]!);
        Assert.Equal(Bench.PeerConfig, bench.ConfigText("HostSvc"));
        Assert.False(File.Exists(Path.Combine(bench.InstallPath, "HostSvc.exe.config.bak")));
        // All three cache files remain.
        Assert.Equal(3, Directory.GetFiles(Path.Combine(bench.InstallPath, "ConfigurationCache")).Length);
    }

    [Fact]
    public async Task ActiveSiteQueryOverrideReplacesStandardQuery()
    {
        using Bench bench = new();

        // The override returns SiteA whatever its Status, so the watcher switches to Field even
        // though the table still marks SiteB active.
        await Watch(bench, bench.Configure("--ActiveSiteQueryOverride", "SELECT Name FROM Site WHERE Name = 'SiteA'"), () =>
        {
            bench.UntilLogged("FAILOVER COMPLETE: Local role is now Field");
        });

        Assert.Equal(["SiteA"], bench.Sql("SELECT NewActive FROM FailoverHistory")[0]);
    }
}
