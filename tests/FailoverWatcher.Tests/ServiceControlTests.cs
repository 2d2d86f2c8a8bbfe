/*
 * Runs role switches with service control enabled against a host service that is a shell script
 * found on PATH. Each test writes the script under a unique service name, starts it, renames the
 * host config to match, and lets the watcher switch SiteA to active. The callback then checks how
 * the watcher stopped, killed or restarted the script. PATH is restored and leftover script
 * processes are killed afterwards.
 */
using System.Diagnostics;
using Xunit;

namespace FailoverWatcher.Tests;

/// <summary>
/// Switches with service control, the host service being a shell script on PATH.
/// </summary>
public class ServiceControlTests
{
    private static async Task SwitchWithHostScript(string script, Action<Bench> afterSwitch, params string[] args)
    {
        using Bench bench = new() { HostService = $"svc{Guid.NewGuid():N}"[..12] };
        string bin = Directory.CreateDirectory(Path.Combine(bench.Folder, "bin")).FullName;
        string scriptFile = Path.Combine(bin, bench.HostService);
        File.WriteAllText(scriptFile, $"#!/bin/sh\n{script}\n");
        File.SetUnixFileMode(scriptFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The updater looks for "<service>.exe.config", so the host config must carry the script's
        // name.
        File.Move(Path.Combine(bench.InstallPath, "HostSvc.exe.config"), Path.Combine(bench.InstallPath, $"{bench.HostService}.exe.config"));

        string? path = Environment.GetEnvironmentVariable("PATH");
        // The bin folder is put first on PATH, where the watcher finds the script by its name.
        Environment.SetEnvironmentVariable("PATH", $"{bin}{Path.PathSeparator}{path}");
        using Process host = Process.Start(scriptFile);
        // Caller arguments come last and so override the one-second stop timeout, as the third
        // test does with 5.
        ServiceHost watcher = bench.CreateWatcher(bench.Configure(["--ServiceControlEnabled", "true", "--ServiceStopTimeoutSeconds", "1", .. args]));

        try
        {
            await watcher.StartAsync(CancellationToken.None);
            // Waiting for Running ensures the switch has a live process to stop.
            bench.UntilLogged($"Service \"{bench.HostService}\" status: Running");
            // Status is set to the comparison's result: 1 for SiteA, 0 for every other site.
            bench.Sql("UPDATE Site SET Status = (Name = 'SiteA')");
            afterSwitch(bench);

            // The originally started script must be gone, whether it stopped or was killed.
            Assert.True(host.HasExited);
            Assert.Contains("Data Source=field", bench.ConfigText(bench.HostService));
        }
        finally
        {
            await watcher.StopAsync(CancellationToken.None);
            Environment.SetEnvironmentVariable("PATH", path);

            // Also kills copies the watcher restarted during the switch.
            foreach (Process process in Process.GetProcessesByName(bench.HostService))
                process.Kill(true);
        }
    }

    [Fact]
    public Task SwitchStopsAndRestartsHostService() => SwitchWithHostScript("while true; do sleep 1; done", bench =>
    {
        bench.UntilLogged("FAILOVER COMPLETE: Local role is now Field");
        Assert.Contains(bench.Log, entry => entry.Contains("reported stopped in"));
        Assert.Contains(bench.Log, entry => entry.Contains("running with 1 process(es)"));
    });

    [Fact]
    public Task HostIgnoringStopIsKilledAndSwitchGoesOn() => SwitchWithHostScript("trap '' TERM; while true; do sleep 1; done", bench =>
    {
        bench.UntilLogged("FAILOVER COMPLETE: Local role is now Field");
        Assert.Contains(bench.Log, entry => entry.Contains("did not stop within 1s -- killing remaining processes"));
        Assert.Contains(bench.Log, entry => entry.EndsWith(") killed"));
    });

    [Fact]
    public Task HostFailingToStartLeavesSwitchIncompleteUntilStartRecovers() => SwitchWithHostScript("trap 'chmod -x \"$0\"; exit 0' TERM; while true; do sleep 1; done", bench =>
    {
        bench.UntilLogged("FAILOVER INCOMPLETE");
        Assert.StartsWith($"INCOMPLETE {bench.HostService} (FAST) role switch Peer -> Field", (string)bench.Sql("SELECT Reason FROM FailoverHistory")[0][0]!);

        bench.UntilLogged("start retry failed");
        // Restoring the execute bit lets the next start retry succeed.
        File.SetUnixFileMode(Path.Combine(bench.Folder, "bin", bench.HostService), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        bench.UntilLogged("start recovery succeeded");
    }, "--ServiceStopTimeoutSeconds", "5");
}
