// Stand-in for the Windows service control manager, compiled in only off Windows, where
// System.ServiceProcess.ServiceController throws PlatformNotSupportedException: only the members this
// program calls. A service named N is installed when a file N is on PATH, starts by launching that file
// (failing when it is not executable), and is running while a process named N runs.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

/// <summary>
/// Service states.
/// </summary>
public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4
}

/// <summary>
/// Thrown when a service does not reach a state in time.
/// </summary>
public class TimeoutException(string message) : SystemException(message);

/// <summary>
/// Controls a service that stands as an executable file on PATH.
/// </summary>
public class ServiceController(string name) : IDisposable
{
    private const int SIGTERM = 15;

    /// <summary>
    /// Gets the service status: Running while a process named after the service runs, else Stopped.
    /// </summary>
    /// <exception cref="InvalidOperationException">The service is not installed.</exception>
    public ServiceControllerStatus Status
    {
        get
        {
            GetExecutablePath();
            return Process.GetProcessesByName(name).Length > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }
    }

    /// <summary>
    /// Launches the service's executable file.
    /// </summary>
    /// <exception cref="InvalidOperationException">The file cannot be launched.</exception>
    public void Start()
    {
        try
        {
            Process.Start(new ProcessStartInfo(GetExecutablePath()) { UseShellExecute = false })!.Dispose();
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"Cannot start service \"{name}\": {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Asks each process of the service to end (SIGTERM).
    /// </summary>
    public void Stop()
    {
        foreach (Process process in Process.GetProcessesByName(name))
        {
            using (process)
                kill(process.Id, SIGTERM);
        }
    }

    /// <summary>
    /// Waits until the service reaches <paramref name="desiredStatus"/>.
    /// </summary>
    /// <exception cref="TimeoutException">The status is not reached within <paramref name="timeout"/>.</exception>
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        Stopwatch timer = Stopwatch.StartNew();

        while (Status != desiredStatus)
        {
            if (timer.Elapsed > timeout)
                throw new TimeoutException($"Service \"{name}\" did not reach status {desiredStatus} within {timeout}.");

            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
    }

    private string GetExecutablePath()
    {
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException($"Service \"{name}\" was not found: no file of that name is on PATH.");
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
