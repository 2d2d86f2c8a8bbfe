using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace FailoverWatcher;

// Stops, starts and inspects the local host service and its processes.
public class ServiceOperations(Settings settings, ILogger logger)
{
    private readonly Settings m_settings = settings;
    private readonly ILogger m_logger = logger;

    // Returns the current status of the host service, or null if the service is not
    // installed on this machine.
    public ServiceControllerStatus? GetServiceStatus()
    {
        try
        {
            using ServiceController controller = new(m_settings.HostService);
            // The constructor does not check that the service exists. Reading Status is what
            // throws InvalidOperationException for a missing service, so it has to sit inside this
            // try.
            return controller.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // Issues a stop to the host service and waits for it to reach Stopped, bounded by
    // the configured timeout. If the service does not stop in time, remaining host
    // processes are killed forcefully. On return, the service is confirmed stopped and
    // no host processes remain.
    public void EnsureStopped()
    {
        // Started before any service call, so the logged elapsed time covers the stop wait and the
        // kill sweep.
        Stopwatch timer = Stopwatch.StartNew();

        using ServiceController controller = new(m_settings.HostService);

        ServiceControllerStatus initialStatus;

        try
        {
            initialStatus = controller.Status;
        }
        catch (InvalidOperationException ex)
        {
            // Re-thrown with the service name so the caller can tell a missing service from a
            // failed stop.
            throw new InvalidOperationException($"Service \"{m_settings.HostService}\" is not installed on this machine: {ex.Message}", ex);
        }

        Process[] processes = GetHostProcesses();

        m_logger.LogInformation("Stopping service \"{service}\" (current status: {status}, running processes: {count})...", m_settings.HostService, initialStatus, processes.Length);

        // Note: processes.Length includes all service host process instances running
        // on this server, e.g., if running two instances, this would be over 1
        if (processes.Length > 1)
            m_logger.LogWarning("Found {count} running \"{process}.exe\" processes -- only one host service process is expected", processes.Length, m_settings.HostService);

        if (initialStatus != ServiceControllerStatus.Stopped)
        {
            try
            {
                // 'Stop' throws InvalidOperationException when the service is already
                // stopping (StopPending) or still starting (StartPending), so a starting
                // service is first waited on to reach Running, bounded by ServiceStartTimeoutSeconds
                // (on timeout, control drops to the kill sweep), and the stop is only issued while
                // the service is not already stopping. WaitForStatus below blocks for the service to finish.
                if (initialStatus == ServiceControllerStatus.StartPending)
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(m_settings.ServiceStartTimeoutSeconds));

                if (initialStatus != ServiceControllerStatus.StopPending)
                    controller.Stop();

                // The wait is bounded by ServiceStopTimeoutSeconds. For example, 30 waits up to
                // 30s. On timeout, control drops to the kill sweep instead of failing.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(m_settings.ServiceStopTimeoutSeconds));
                m_logger.LogInformation("Service \"{service}\" reported stopped in {elapsed:N1}s", m_settings.HostService, timer.Elapsed.TotalSeconds);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                m_logger.LogWarning("Service \"{service}\" did not stop within {timeout}s -- killing remaining processes", m_settings.HostService, m_settings.ServiceStopTimeoutSeconds);
            }
        }
        else
        {
            m_logger.LogInformation("Service \"{service}\" was already stopped", m_settings.HostService);
        }

        // Runs on every path: after a clean stop, after a timeout, and when the service was
        // already stopped. This lets it catch host processes that outlive the service itself.
        KillRemainingProcesses();
        m_logger.LogInformation("Service \"{service}\" stop validated, no host processes remain (elapsed: {elapsed:N1}s)", m_settings.HostService, timer.Elapsed.TotalSeconds);
    }

    // Issues a start to the host service and waits for it to reach Running, bounded by
    // the configured timeout. Verifies the host process actually spawned, since Windows
    // can report 'Running' before a service-host wrapper has launched the app process.
    // Throws when the service does not start in time or no process appears.
    public void EnsureStarted()
    {
        Stopwatch timer = Stopwatch.StartNew();

        using ServiceController controller = new(m_settings.HostService);

        // Not wrapped, unlike the stop side. For a missing service, InvalidOperationException
        // escapes with the framework's own message.
        ServiceControllerStatus initialStatus = controller.Status;
        m_logger.LogInformation("Starting service \"{service}\" (current status: {status})...", m_settings.HostService, initialStatus);

        try
        {
            // A service already coming up (StartPending) or already Running needs no
            // Start() call -- issuing one throws InvalidOperationException. The
            // WaitForStatus below is then the no-op (or the blocking wait, for
            // StartPending), matching the stop side's StopPending handling.
            bool startIssued = initialStatus == ServiceControllerStatus.StartPending || initialStatus == ServiceControllerStatus.Running;

            if (!startIssued)
                controller.Start();

            // The wait is bounded by ServiceStartTimeoutSeconds. Other InvalidOperationExceptions
            // from Start are not caught here and reach the caller unwrapped.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(m_settings.ServiceStartTimeoutSeconds));
        }
        catch (System.ServiceProcess.TimeoutException ex)
        {
            // Converts the timeout into InvalidOperationException, so callers handle both start
            // failures through the same type.
            throw new InvalidOperationException($"Service \"{m_settings.HostService}\" did not reach the running state within {m_settings.ServiceStartTimeoutSeconds}s.", ex);
        }

        int count = GetHostProcesses().Length;

        // Only zero processes fails. More than one is accepted here, unlike the warning logged on
        // the stop side.
        if (count < 1)
            throw new InvalidOperationException($"Service \"{m_settings.HostService}\" reports running but no \"{m_settings.HostService}.exe\" process was found.");

        m_logger.LogInformation("Service \"{service}\" running with {count} process(es) (elapsed: {elapsed:N1}s)", m_settings.HostService, count, timer.Elapsed.TotalSeconds);
    }

    // Host processes are the processes named HostService.exe
    private Process[] GetHostProcesses()
    {
        // GetProcessesByName takes the name without the ".exe" extension, so HostService must be
        // the bare process name.
        return Process.GetProcessesByName(m_settings.HostService);
    }

    // Kills any HostService.exe process still running and confirms none remain.
    // Throws if a surviving process cannot be killed or if any remain after the
    // kill sweep.
    private void KillRemainingProcesses()
    {
        Process[] processes = GetHostProcesses();

        if (processes.Length == 0)
            return;

        // PIDs are collected instead of throwing at the first failure. That way every process gets
        // a kill attempt, and all failures appear in one message.
        List<int> survivors = [];

        foreach (Process process in processes)
        {
            using (process)
            {
                try
                {
                    m_logger.LogWarning("Killing process \"{process}.exe\" (PID {pid})...", m_settings.HostService, process.Id);
                    // Killing the whole tree also ends child processes that a wrapper host may
                    // have spawned. Otherwise they could keep running after their parent exits.
                    process.Kill(entireProcessTree: true);

                    if (process.WaitForExit(TimeSpan.FromSeconds(m_settings.ProcessKillTimeoutSeconds)))
                    {
                        m_logger.LogWarning("Process \"{process}.exe\" (PID {pid}) killed", m_settings.HostService, process.Id);
                    }
                    else
                    {
                        m_logger.LogError("Process \"{process}.exe\" (PID {pid}) did not exit within {timeout}s of kill request", m_settings.HostService, process.Id, m_settings.ProcessKillTimeoutSeconds);
                        // A process still alive after ProcessKillTimeoutSeconds counts as a
                        // survivor, even though Kill itself did not throw.
                        survivors.Add(process.Id);
                    }

                    continue;
                }
                // Kill throws InvalidOperationException when the process already exited on
                // its own between the enumeration above and the Kill call; not an error.
                catch (InvalidOperationException) when (!IsProcessRunning(process))
                {
                    continue;
                }
                catch (Exception ex)
                {
                    m_logger.LogError(ex, "Failed to kill process \"{process}.exe\" (PID {pid}): {message}", m_settings.HostService, process.Id, ex.Message);
                    survivors.Add(process.Id);
                }
            }
        }

        // This check runs before the confirmation sweep, so a known survivor is reported by PID
        // rather than as a bare count.
        if (survivors.Count > 0)
            throw new InvalidOperationException($"Service \"{m_settings.HostService}\" could not be stopped: process ID(s) {string.Join(", ", survivors)} survived kill request.");

        // Final confirmation sweep. Any HostService.exe still running here means the
        // service is not stopped (e.g., a different instance appeared mid-kill)
        Process[] remaining = GetHostProcesses();

        // A non-empty result here can only come from processes missing in the first enumeration,
        // since any known survivor already threw above.
        if (remaining.Length != 0)
            throw new InvalidOperationException($"Service \"{m_settings.HostService}\" could not be stopped: {remaining.Length} \"{m_settings.HostService}.exe\" process(es) still running after kill request.");
    }

    // Process.HasExited throws InvalidOperationException once the process has exited, so
    // translate that (and any other probe failure) into a simple running/not check.
    private static bool IsProcessRunning(Process process)
    {
        try
        {
            return !process.HasExited;
        }
        catch
        {
            // Any probe failure is treated as "not running", which lets the kill loop skip that
            // process without recording it.
            return false;
        }
    }
}
