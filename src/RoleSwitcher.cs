using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
namespace FailoverWatcher;

/// <summary>
/// Executes the actual <em>role switch</em>: service stop, configuration retargeting, cache clearing and service restart
/// </summary>
/// <remarks>
/// Ordering is deliberate for step-down (field -> peer): the host service is fully stopped, and confirmed stopped, before
/// any configuration files are modified so the service never observes a field role in a peer environment. The inverse
/// holds for step-up: all configuration files are already retargeted at the peer before the service starts.
/// </remarks>
public class RoleSwitcher
{
    private readonly Settings m_settings;
    private readonly FailoverDatabase m_database;
    private readonly ConfigFileUpdater m_configUpdater;
    private readonly ServiceOperations m_serviceOperations;
    private readonly ILogger m_logger;

    public RoleSwitcher(Settings settings, FailoverDatabase database, ConfigFileUpdater configUpdater, ServiceOperations serviceOperations, ILogger logger)
    {
        m_settings = settings;
        m_database = database;
        m_configUpdater = configUpdater;
        m_serviceOperations = serviceOperations;
        m_logger = logger;
    }

    /// <summary>
    /// Executes one role switch and records the outcome as a switching history record
    /// </summary>
    /// <param name="targetRole">Role to switch to.</param>
    /// <param name="currentRole">Role currently effective in the configuration files.</param>
    /// <param name="activeSite">Active site that triggered the switch.</param>
    /// <param name="previousActive">Previously observed active site name, if any.</param>
    /// <returns>The <see cref="SwitchResult"/> describing how far the switch progressed.</returns>
    public SwitchResult ExecuteSwitch(FailoverRole targetRole, FailoverRole currentRole, ActiveSite activeSite, string? previousActive)
    {
        // Timing starts before the dry-run check, but only a completed real switch reports the
        // elapsed seconds.
        Stopwatch stopwatch = Stopwatch.StartNew();
        string activeSiteInformation = $"active site \"{activeSite.Name}\"{(activeSite.StatusUpdatedAt.HasValue ? $", status updated {activeSite.StatusUpdatedAt:yyyy-MM-dd HH:mm:ss.fff} UTC" : "")}{(string.IsNullOrWhiteSpace(activeSite.StatusUpdatedBy) ? "" : $" by \"{activeSite.StatusUpdatedBy}\"")}";
        // Dry run takes precedence over disabled service control, so at most one mode tag is
        // appended to the log and history text.
        string modeInformation = m_settings.DryRun ? " [DRY RUN]" : m_settings.ServiceControlEnabled ? "" : " [SERVICE CONTROL DISABLED]";
        // With no system name the history text shows the host service alone, for example "svc";
        // with " A " it shows "svc (A)".
        string systemInformation = string.IsNullOrWhiteSpace(m_settings.SystemName) ? m_settings.HostService : $"{m_settings.HostService} ({m_settings.SystemName.Trim()})";

        m_logger.LogWarning("FAILOVER: Switching local role {currentRole} -> {targetRole} ({trigger}){mode}", currentRole, targetRole, activeSiteInformation, modeInformation);

        // A dry run writes a history record and reports Completed without stopping the service or
        // touching any file. The caller then treats the simulated role as reached.
        if (m_settings.DryRun)
        {
            m_logger.LogWarning("DRY RUN: Would stop service \"{service}\", retarget configuration files to the {role} connection string, {cacheAction}, and restart the service", m_settings.HostService, targetRole, m_settings.ClearConfigurationCache ? $"clear cached system configuration from \"{m_configUpdater.GetConfigurationCachePath()}\"" : "leave the cached system configuration in place");
            m_database.AddHistoryRecord(previousActive, activeSite.Name, $"[DRY RUN] {systemInformation} role switch {currentRole} -> {targetRole} simulated on {Environment.MachineName}; no changes applied");
            return SwitchResult.Completed;
        }

        // 1. Stop the host service and confirm it stopped before touching any configuration -- during step-down the service
        //    must never run against a field environment while its configuration files hold a peer connection string
        if (m_settings.ServiceControlEnabled)
        {
            // If the stop fails, the switch returns before any file is edited, so the
            // configuration still matches the service that may still be running.
            try
            {
                m_serviceOperations.EnsureStopped();
            }
            catch (Exception ex)
            {
                m_logger.LogCritical(ex, "FAILOVER FAILED: Unable to stop service \"{service}\" -- switch to {role} aborted, configuration unchanged: {message}", m_settings.HostService, targetRole, ex.Message);
                m_database.AddHistoryRecord(previousActive, activeSite.Name, $"FAILED {systemInformation} role switch {currentRole} -> {targetRole} on {Environment.MachineName}: service could not be stopped ({Truncate(ex.Message, 200)})");
                return SwitchResult.Aborted;
            }
        }
        else
        {
            m_logger.LogWarning("Service control is disabled -- skipping stop of service \"{service}\"", m_settings.HostService);
        }

        // 2. Retarget all configuration files -- continue with remaining files if one fails, since other host services
        //    still point at their own active database through the field-side endpoint
        string targetConnectionString = m_configUpdater.GetConnectionStringForRole(targetRole);
        // An app that fails is left out of updatedApps, so the completion log lists only the files
        // that actually changed.
        IReadOnlyList<string> configApps = m_settings.GetConfigApps();
        List<string> updatedApps = [];

        foreach (string app in configApps)
        {
            try
            {
                m_configUpdater.UpdateConnectionString(app, targetConnectionString);
                updatedApps.Add(app);
            }
            catch (Exception ex) when (!app.Equals(m_settings.HostService, StringComparison.OrdinalIgnoreCase))
            {
                m_logger.LogError(ex, "Failed to update configuration file for \"{app}\" -- continuing switch: {message}", app, ex.Message);
            }
            catch (Exception ex)
            {
                m_logger.LogCritical(ex, "FAILOVER FAILED: Unable to update configuration file for host service \"{service}\": {message}", m_settings.HostService, ex.Message);
                // Apps earlier in the list may already point at the target. Only the host
                // service's file is known to be unchanged, so the record calls it a failed switch
                // and not a rollback.
                m_database.AddHistoryRecord(previousActive, activeSite.Name, $"FAILED {systemInformation} role switch {currentRole} -> {targetRole} on {Environment.MachineName}: configuration update failed ({Truncate(ex.Message, 200)})");
                // The service was stopped in step 1, so a restart is attempted under its unchanged
                // configuration before aborting.
                TryRestartAfterFailure();
                return SwitchResult.Aborted;
            }
        }

        // 3. Clear the cached system configuration so the next start does not merge the stale origin-role configuration over the retargeted file
        if (m_settings.ClearConfigurationCache)
        {
            try
            {
                // A failure here is logged but does not stop the switch. The restart still goes
                // ahead, with the risk named in the message.
                m_configUpdater.ClearCachedConfiguration();
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to clear cached system configuration -- service \"{service}\" may merge a stale {role} configuration on start: {message}", m_settings.HostService, currentRole, ex.Message);
            }
        }
        else
        {
            m_logger.LogWarning("Configuration cache clearing is disabled -- service \"{service}\" will augment its {role} configuration load with the existing cache", m_settings.HostService, targetRole);
        }

        // 4. Restart the host service under the target role's configuration
        if (m_settings.ServiceControlEnabled)
        {
            try
            {
                // When service control is disabled the switch counts as completed without ever
                // starting the service.
                m_serviceOperations.EnsureStarted();
            }
            catch (Exception ex)
            {
                // No restart is retried here. The caller marks start recovery as pending and
                // retries from its poll loop.
                m_logger.LogCritical(ex, "FAILOVER INCOMPLETE: Configuration now targets {role} but service \"{service}\" failed to start -- prior configuration is available as \"{service}.exe.config.bak\" for manual rollback: {message}", targetRole, m_settings.HostService, m_settings.HostService, ex.Message);
                m_database.AddHistoryRecord(previousActive, activeSite.Name, $"INCOMPLETE {systemInformation} role switch {currentRole} -> {targetRole} on {Environment.MachineName}: configuration updated but service failed to start ({Truncate(ex.Message, 200)})");
                return SwitchResult.ServiceStartFailed;
            }
        }

        stopwatch.Stop();
        m_logger.LogWarning("FAILOVER COMPLETE: Local role is now {role} ({apps} updated) in {elapsed:N1}s{mode}", targetRole, string.Join(", ", updatedApps.Select(app => $"\"{app}.exe.config\"")), stopwatch.Elapsed.TotalSeconds, modeInformation);
        m_database.AddHistoryRecord(previousActive, activeSite.Name, $"{systemInformation} role switch {currentRole} -> {targetRole} completed on {Environment.MachineName} in {stopwatch.Elapsed.TotalSeconds:N1}s{modeInformation}");

        return SwitchResult.Completed;
    }

    /// <summary>
    /// Best-effort recovery when a switch aborts after the host service was stopped
    /// </summary>
    public void TryRestartAfterFailure()
    {
        // Stop was skipped in both modes, so there is no stopped service to bring back.
        if (!m_settings.ServiceControlEnabled || m_settings.DryRun)
            return;

        try
        {
            m_logger.LogWarning("Attempting to restart service \"{service}\" after failed switch...", m_settings.HostService);
            m_serviceOperations.EnsureStarted();
        }
        catch (Exception ex)
        {
            m_logger.LogCritical(ex, "Service \"{service}\" could not be restarted after failed switch -- manual intervention required: {message}", m_settings.HostService, ex.Message);
        }
    }

    /// <summary>
    /// Caps exception text placed in history records at maxLength characters; a 250-character
    /// message keeps its first 200.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return (value.Length > maxLength) ? value[..maxLength] : value;
    }
}
