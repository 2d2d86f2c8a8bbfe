/*
 * Runs the failover watcher as a hosted background service: it checks the settings, fills in a
 * missing system name, logs the startup state, then polls the failover database in a loop. Each
 * poll queries the active sites, tracks whether the database is reachable, and holds state unless
 * exactly one site is active. The active site is compared with the local site name to get the
 * target role, which is then compared with the role read from the host configuration. A mismatch
 * goes to RoleSwitcher, throttled by a retry hold-off. Fields shared across polls carry the last
 * active site, the outage timing, the last anomaly, the last switch attempt time and a pending
 * service-start recovery.
 */
using System;
using System.Data;
using System.Runtime;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using Gemstone;
using Gemstone.Configuration;
using Gemstone.IO;
using Gemstone.Data;
using Gemstone.StringExtensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
namespace FailoverWatcher;

public sealed class ServiceHost : BackgroundService
{
    /// <summary>
    /// Classifies the active-site count of a poll. The last value is kept in m_lastAnomaly, so
    /// alarms and their clearing are logged only when the class changes, not on every poll.
    /// </summary>
    private enum SiteAnomaly
    {
        None,
        NoActiveSite,
        MultipleActiveSites
    }

    private readonly ILogger<ServiceHost> m_logger;
    private readonly Settings m_settings;
    private readonly FailoverDatabase m_database;
    private readonly ConfigFileUpdater m_configUpdater;
    private readonly ServiceOperations m_serviceOperations;
    private readonly RoleSwitcher m_roleSwitcher;

    // Monitor state
    private string? m_lastObservedActive;
    /// <summary>
    /// Null while the database is reachable. Holds the UTC time of the first failed poll of the
    /// current outage, and is cleared again by HandleDatabaseRecovered.
    /// </summary>
    private DateTime? m_unreachableSince;
    /// <summary>
    /// Makes sure the unreachable alarm is logged at most once per outage; it is reset both when an
    /// outage starts and when it ends.
    /// </summary>
    private bool m_unreachableEscalated;
    /// <summary>
    /// Starts at the enum default None, so a first poll that finds exactly one active site logs no
    /// "anomaly cleared" message.
    /// </summary>
    private SiteAnomaly m_lastAnomaly;
    /// <summary>
    /// Shared by switch attempts and service-start retries, so both follow the same
    /// SwitchRetrySeconds hold-off. Starting at MinValue means the first mismatch is never held
    /// off.
    /// </summary>
    private DateTime m_lastSwitchAttempt;
    /// <summary>
    /// Set when a switch leaves the configuration retargeted but the service stopped. Cleared by a
    /// later completed switch or by a successful start retry in HandleAlignedState.
    /// </summary>
    private bool m_pendingStartRecovery;
    private long m_pollCount;

    public ServiceHost(ILogger<ServiceHost> logger, Settings settings, FailoverDatabase database, ConfigFileUpdater configUpdater, ServiceOperations serviceOperations, RoleSwitcher roleSwitcher)
    {
        m_logger = logger;
        m_settings = settings;
        m_database = database;
        m_configUpdater = configUpdater;
        m_serviceOperations = serviceOperations;
        m_roleSwitcher = roleSwitcher;
        m_lastSwitchAttempt = DateTime.MinValue;
    }

    /// <summary>
    /// Cancelling the delay on shutdown raises OperationCanceledException, which ends the loop
    /// quietly. Any other exception from setup or a poll, including a failed validation, is logged
    /// as critical and ends the process with exit code 1.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            ValidateConfiguration();
            ResolveSystemName();
            LogStartupState();

            // The delay follows each poll, so the first poll runs right away. The real period is
            // the poll's own duration plus PollIntervalMilliseconds.
            while (!stoppingToken.IsCancellationRequested)
            {
                PollOnce();
                await Task.Delay(TimeSpan.FromMilliseconds(m_settings.PollIntervalMilliseconds), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the host service is stopped
        }
        catch (Exception ex)
        {
            m_logger.LogCritical(ex, "Fatal failover watcher error: {message}", ex.Message);
            Environment.Exit(1);
        }
        finally
        {
            m_logger.LogInformation("Failover watcher stopped");
        }
    }

    private void ValidateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(m_settings.LocalSiteName))
            throw new InvalidOperationException("Setting \"LocalSiteName\" is required: configure the site name that identifies this control center in the failover site table.");

        if (string.IsNullOrWhiteSpace(m_settings.FieldConnectionString) || string.IsNullOrWhiteSpace(m_settings.PeerConnectionString))
            throw new InvalidOperationException("Settings \"FieldConnectionString\" and \"PeerConnectionString\" are both required.");

        // The values are trimmed and compared without case, so "Server=A" and " server=a " are
        // rejected as equal.
        if (m_settings.FieldConnectionString.Trim().Equals(m_settings.PeerConnectionString.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Settings \"FieldConnectionString\" and \"PeerConnectionString\" must differ -- identical values make the current role undetectable.");

        if (m_settings.PollIntervalMilliseconds < 100)
            throw new InvalidOperationException("Setting \"PollIntervalMilliseconds\" must be at least 100.");

    }

    /// <summary>
    /// Writes the adopted name back into Settings, so later readers of SystemName, such as the
    /// startup log, see it. A read failure is only a warning and leaves the name empty.
    /// </summary>
    private void ResolveSystemName()
    {
        // An explicitly configured SystemName always wins; otherwise adopt it from the host service's own configuration
        if (!string.IsNullOrWhiteSpace(m_settings.SystemName))
            return;

        try
        {
            string? systemName = m_configUpdater.ReadHostSystemName();

            if (systemName is null)
                return;

            m_settings.SystemName = systemName;
            m_logger.LogInformation("System name \"{systemName}\" adopted from host service configuration", systemName);
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Failed to read host service system name -- history records will carry no system tag: {message}", ex.Message);
        }
    }

    private void LogStartupState()
    {
        string separator = new('*', 79);
        // The registry is read only on Windows. A missing value is shown as "<Unavailable>", and
        // on other systems the line is left out.
        string productName = OperatingSystem.IsWindows() ? $"    Product Name: {Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null).ToNonNullString("<Unavailable>")}{Environment.NewLine}" : "";

        m_logger.LogInformation($"{Environment.NewLine}{separator}{Environment.NewLine}" +
                                $"     System Time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC{Environment.NewLine}" +
                                $"    Current Path: {FilePath.TrimFileName(FilePath.RemovePathSuffix(FilePath.GetAbsolutePath("")), 61)}{Environment.NewLine}" +
                                $"    Machine Name: {Environment.MachineName}{Environment.NewLine}" +
                                $"      OS Version: {Environment.OSVersion.VersionString}{Environment.NewLine}" +
                                productName +
                                $"  Execution Mode: {IntPtr.Size * 8}-bit{Environment.NewLine}" +
                                $"      Processors: {Environment.ProcessorCount}{Environment.NewLine}" +
                                $"  GC Server Mode: {GCSettings.IsServerGC}{Environment.NewLine}" +
                                $" Process Account: {Environment.UserDomainName}\\{Environment.UserName}{Environment.NewLine}" +
                                $"{separator}{Environment.NewLine}");

        m_logger.LogInformation($"openPDC Failover Watcher starting with parameters:{Environment.NewLine}" +
                                $"                  Host Service: {m_settings.HostService}{Environment.NewLine}" +
                                $"                   System Name: {(string.IsNullOrWhiteSpace(m_settings.SystemName) ? "<none>" : m_settings.SystemName)}{Environment.NewLine}" +
                                $"                  Install Path: {m_configUpdater.GetInstallPath()}{Environment.NewLine}" +
                                $"            Config Cache Path: {(m_settings.ClearConfigurationCache ? m_configUpdater.GetConfigurationCachePath() : "<clearing disabled>")}{Environment.NewLine}" +
                                $"               Local Site Name: {m_settings.LocalSiteName}{Environment.NewLine}" +
                                $"                   Config Apps: {string.Join("; ", m_settings.GetConfigApps())}{Environment.NewLine}" +
                                $"              Field Connection: {MaskSecrets(m_settings.FieldConnectionString)}{Environment.NewLine}" +
                                $"               Peer Connection: {MaskSecrets(m_settings.PeerConnectionString)}{Environment.NewLine}" +
                                $"             Failover Database: {MaskSecrets(m_settings.ConnectionString)}{Environment.NewLine}" +
                                $"                    Site Table: {m_settings.SiteTableName}{Environment.NewLine}" +
                                $"                 History Table: {m_settings.HistoryTableName}{Environment.NewLine}" +
                                $"                 Poll Interval: {m_settings.PollIntervalMilliseconds:N0} ms{Environment.NewLine}" +
                                $"  Stop / Kill / Start Timeouts: {m_settings.ServiceStopTimeoutSeconds}s / {m_settings.ProcessKillTimeoutSeconds}s / {m_settings.ServiceStartTimeoutSeconds}s{Environment.NewLine}" +
                                $"               Service Control: {(m_settings.ServiceControlEnabled ? "Enabled" : "DISABLED (bench mode)")}{Environment.NewLine}" +
                                $"                       Dry Run: {(m_settings.DryRun ? "ENABLED (simulation only)" : "Disabled")}");

        // Reports each configured app's current role. A failure on one app is logged and does not
        // stop the others. A null connection string is reported as the file not being found.
        foreach (string app in m_settings.GetConfigApps())
        {
            try
            {
                string? connectionString = m_configUpdater.ReadConnectionString(app);
                FailoverRole role = m_configUpdater.GetRoleForConnectionString(connectionString);

                if (connectionString is null)
                    m_logger.LogWarning("Config \"{app}.exe.config\": not found in \"{installPath}\"", app, m_configUpdater.GetInstallPath());
                else
                    m_logger.LogInformation("Config \"{app}.exe.config\": current role {role} (ConnectionString: {connectionString})", app, role, MaskSecrets(connectionString));
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Config \"{app}.exe.config\": read failed: {message}", app, ex.Message);
            }
        }

        // GetServiceStatus returning null is taken to mean the service is not installed. It is
        // queried only when service control is on.
        if (m_settings.ServiceControlEnabled)
        {
            ServiceControllerStatus? status = m_serviceOperations.GetServiceStatus();

            if (status is null)
                m_logger.LogWarning("Service \"{service}\" is not installed on this machine", m_settings.HostService);
            else
                m_logger.LogInformation("Service \"{service}\" status: {status}", m_settings.HostService, status);
        }

        m_logger.LogInformation("Polling \"{siteTable}\" every {interval:N0}ms for active site changes -- local site is \"{localSite}\"", m_settings.SiteTableName, m_settings.PollIntervalMilliseconds, m_settings.LocalSiteName);
    }

    /// <summary>
    /// Replaces each password or pwd value up to the next semicolon, without regard to case. For
    /// example, "Server=x;Pwd = abc;User=y" becomes "Server=x;Pwd = ****;User=y". Null gives an
    /// empty string.
    /// </summary>
    private static string MaskSecrets(string? connectionString)
    {
        return connectionString is null ? "" : Regex.Replace(connectionString, @"((?:password|pwd)\s*=\s*)[^;]*", "$1****", RegexOptions.IgnoreCase);
    }

    private void PollOnce()
    {
        m_pollCount++;

        SitePollResult pollResult;

        try
        {
            // HandleDatabaseRecovered runs only after a successful query, so a recovery is logged
            // on the first good poll after an outage.
            pollResult = m_database.QueryActiveSites();
            HandleDatabaseRecovered();
        }
        catch (Exception ex)
        {
            HandleDatabaseUnreachable(ex);
            return;
        }

        // With zero or several active sites the poll returns before any role is read, so the
        // configuration and the service stay as they are.
        if (!EvaluateAnomalies(pollResult))
            return;

        ActiveSite activeSite = pollResult.ActiveSite;
        // Only the local name is trimmed. With LocalSiteName "West " and active site "west" the
        // target is Field, and any other active site gives Peer.
        FailoverRole targetRole = activeSite.Name.Equals(m_settings.LocalSiteName.Trim(), StringComparison.OrdinalIgnoreCase) ? FailoverRole.Field : FailoverRole.Peer;

        // Reconcile the configured role with the active site on every poll -- covers missed transitions across restarts
        FailoverRole currentRole;

        try
        {
            // The role is read again on every poll, not cached. If it cannot be read, the poll
            // holds state and tries again on the next cycle.
            currentRole = m_configUpdater.GetCurrentRole();
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "Failed to read current role from \"{app}.exe.config\" -- holding state: {message}", m_settings.HostService, ex.Message);
            return;
        }

        if (currentRole == targetRole)
        {
            HandleAlignedState(activeSite);
            return;
        }

        // For example, with SwitchRetrySeconds 30 and the last attempt 10s ago, this poll skips
        // the switch. A later poll that still sees the mismatch retries once 30s have passed.
        if (DateTime.UtcNow - m_lastSwitchAttempt < TimeSpan.FromSeconds(m_settings.SwitchRetrySeconds))
        {
            m_logger.LogDebug("Switch to {role} pending retry hold-off ({retrySeconds}s)", targetRole, m_settings.SwitchRetrySeconds);
            return;
        }

        // The timestamp is set before the switch runs, so the hold-off counts from the start of
        // the attempt whatever its result.
        m_lastSwitchAttempt = DateTime.UtcNow;
        // Before any site has been observed, a configuration still holding Field implies the local
        // site was the previous active site. Otherwise no previous site is passed.
        string? previousActive = m_lastObservedActive ?? (currentRole == FailoverRole.Field ? m_settings.LocalSiteName : null);

        // ExecuteSwitch posts the switching history record, so a successful update is not recorded again in HandleAlignedState
        switch (m_roleSwitcher.ExecuteSwitch(targetRole, currentRole, activeSite, previousActive))
        {
            // In dry-run mode ExecuteSwitch also returns Completed without changing files. Later
            // polls then see the same mismatch and simulate the switch again each time the
            // hold-off passes.
            case SwitchResult.Completed:
                m_lastObservedActive = activeSite.Name;
                m_pendingStartRecovery = false;
                break;
            case SwitchResult.ServiceStartFailed:
                // Configuration targets the new role but the service did not start -- prior configuration is
                // backed up as .exe.config.bak. Keep the watcher aligned with the site table and let the start
                // recovery path bring the service up once the underlying condition clears.
                m_lastObservedActive = activeSite.Name;
                m_pendingStartRecovery = true;
                break;
            // The last observed site is left as it was. The next mismatched poll after the
            // hold-off repeats the whole switch, and ExecuteSwitch has already logged the failure
            // and recorded it in history.
            case SwitchResult.Aborted:
                break;
        }
    }

    /// <summary>
    /// Called when the configuration already matches the active site. It keeps m_lastObservedActive
    /// current and drives the pending service-start recovery.
    /// </summary>
    private void HandleAlignedState(ActiveSite activeSite)
    {
        // m_lastObservedActive is null only until the first aligned or switched poll after
        // startup, so this confirmation is logged once per watcher start.
        if (m_lastObservedActive is null)
        {
            FailoverRole role = activeSite.Name.Equals(m_settings.LocalSiteName.Trim(), StringComparison.OrdinalIgnoreCase) ? FailoverRole.Field : FailoverRole.Peer;
            m_logger.LogInformation("Startup state verified: active site is \"{activeSite}\", local role {role} is correct -- no action required", activeSite.Name, role);
        }
        else if (!m_lastObservedActive.Equals(activeSite.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Logged when the active site moves between two sites that both map to the same local
            // role, for example between two remote sites while this one stays Peer.
            m_logger.LogInformation("Active site changed \"{previous}\" -> \"{current}\" -- local role unchanged", m_lastObservedActive, activeSite.Name);
        }

        m_lastObservedActive = activeSite.Name;

        // Recover from a prior start failure: retry the service start on every poll while pending. Benign when the
        // service is already running (EnsureStarted returns immediately). Once the start succeeds, the pending flag
        // clears.
        if (!m_pendingStartRecovery || !m_settings.ServiceControlEnabled || m_settings.DryRun)
            return;

        // Uses the same hold-off timer as switching, so retries run at most once per
        // SwitchRetrySeconds even when polls are faster.
        if (DateTime.UtcNow - m_lastSwitchAttempt < TimeSpan.FromSeconds(m_settings.SwitchRetrySeconds))
            return;

        m_lastSwitchAttempt = DateTime.UtcNow;

        try
        {
            m_logger.LogWarning("Retrying start of service \"{service}\" after earlier start failure...", m_settings.HostService);
            m_serviceOperations.EnsureStarted();
            m_pendingStartRecovery = false;
            m_logger.LogInformation("Service \"{service}\" start recovery succeeded", m_settings.HostService);
        }
        catch (Exception ex)
        {
            // Keep the recovery pending so the next poll retries; the retry hold-off throttles attempts
            m_logger.LogError(ex, "Service \"{service}\" start retry failed: {message}", m_settings.HostService, ex.Message);
        }
    }

    private bool EvaluateAnomalies(SitePollResult pollResult)
    {
        // Any count above one counts as ambiguous. A poll is acted on only when this gives None.
        SiteAnomaly anomaly = pollResult.ActiveSites.Count switch
        {
            0 => SiteAnomaly.NoActiveSite,
            1 => SiteAnomaly.None,
            _ => SiteAnomaly.MultipleActiveSites
        };

        if (anomaly != m_lastAnomaly)
        {
            switch (anomaly)
            {
                case SiteAnomaly.NoActiveSite:
                    m_logger.LogError("ALARM: Site table \"{siteTable}\" reports NO active site -- holding current state until an active site is designated", m_settings.SiteTableName);
                    break;
                case SiteAnomaly.MultipleActiveSites:
                    m_logger.LogError("ALARM: Site table \"{siteTable}\" reports {count} active sites ({sites}) -- ambiguous state, holding current state", m_settings.SiteTableName, pollResult.ActiveSites.Count, string.Join(", ", pollResult.ActiveSites.Select(site => $"\"{site.Name}\"")));
                    break;
                case SiteAnomaly.None:
                    // Reading ActiveSite is valid here because this case is reached only when the
                    // count is exactly one.
                    m_logger.LogInformation("Site table anomaly cleared -- exactly one active site (\"{activeSite}\") is reported again", pollResult.ActiveSite.Name);
                    break;
            }

            m_lastAnomaly = anomaly;
        }

        return anomaly == SiteAnomaly.None;
    }

    /// <summary>
    /// The first failure starts the outage clock and logs a warning. Later failures are escalated
    /// once when ConnectionLossWarningSeconds is reached, then logged at debug level. For example,
    /// with a 60s warning and 1s polls, the warning comes at 0s, the alarm near 60s, and debug
    /// entries after that.
    /// </summary>
    private void HandleDatabaseUnreachable(Exception ex)
    {
        DateTime now = DateTime.UtcNow;

        // Because the first failure returns here, the escalation check begins only with the second
        // failed poll.
        if (m_unreachableSince is null)
        {
            m_unreachableSince = now;
            m_unreachableEscalated = false;
            m_logger.LogWarning("Failover coordination database poll failed -- holding current state and retrying: {message}", ex.Message);
            return;
        }

        double unreachable = (now - m_unreachableSince.Value).TotalSeconds;

        if (!m_unreachableEscalated && unreachable >= m_settings.ConnectionLossWarningSeconds)
        {
            m_unreachableEscalated = true;
            m_logger.LogError(ex, "ALARM: Failover coordination database unreachable for {seconds:N0}s -- watcher is blind to site status changes and holds its current state: {message}", unreachable, ex.Message);
        }
        else
        {
            m_logger.LogDebug("Failover coordination database still unreachable ({seconds:N0}s): {message}", unreachable, ex.Message);
        }
    }

    /// <summary>
    /// Logs how long the outage lasted and resets both outage fields, so the next failure starts a
    /// fresh warning and escalation cycle.
    /// </summary>
    private void HandleDatabaseRecovered()
    {
        if (m_unreachableSince is null)
            return;

        double unreachable = (DateTime.UtcNow - m_unreachableSince.Value).TotalSeconds;
        m_logger.LogInformation("Failover coordination database reachable again after {seconds:N0}s", unreachable);
        m_unreachableSince = null;
        m_unreachableEscalated = false;
    }
}
