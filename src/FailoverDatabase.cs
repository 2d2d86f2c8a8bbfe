using System;
using System.Collections.Generic;
using System.Data;
using Gemstone.Data;
using Microsoft.Extensions.Logging;

namespace FailoverWatcher;

/// <summary>
/// Reads the shared database's site table for the currently active site(s) via
/// <see cref="AdoDataConnection"/>, and appends audit/history rows to the configured history table.
/// </summary>
public class FailoverDatabase(Settings settings, ILogger logger)
{
    // Truncation limits for the free-text values written to the history table.
    public const int MaxActiveNameLength = 64;
    public const int MaxChangedByLength = 128;
    public const int MaxReasonLength = 512;

    private Settings m_settings = settings;
    private ILogger m_logger = logger;

    /// <summary>
    /// Queries the site table for its current marked-active row(s), or runs the configured
    /// <see cref="Settings.ActiveSiteQueryOverride"/> instead when one is set.
    /// </summary>
    /// <returns>Poll results containing every matching row (an empty result if none are currently marked active).</returns>
    public SitePollResult QueryActiveSites()
    {
        // The table name has "]" doubled so it stays inside one bracketed identifier; an override
        // query runs exactly as configured.
        string query = string.IsNullOrWhiteSpace(m_settings.ActiveSiteQueryOverride)
            ? $"SELECT [Name], [StatusUpdatedAt], [StatusUpdatedBy] FROM [{m_settings.SiteTableName?.Replace("]", "]]")}] WHERE [Status] = 1 AND [Deprecated] = 0"
            : m_settings.ActiveSiteQueryOverride!;
        
        using AdoDataConnection connection = OpenConnection();
        DataTable table = connection.RetrieveData(query);
        List<ActiveSite> sites = new List<ActiveSite>();

        foreach (DataRow row in table.Rows)
        {
            // Rows with a null or blank name are skipped, so they never count as an active site.
            string? siteName = row["Name"] is DBNull ? null : row["Name"].ToString();

            if (string.IsNullOrWhiteSpace(siteName))
                continue;

            // The timestamp and author columns are optional, which lets an override query return
            // only Name.
            DateTime? statusUpdatedAt = row.Table.Columns.Contains("StatusUpdatedAt") && row["StatusUpdatedAt"] is DateTime at ? at : null;
            string? statusUpdatedBy = row.Table.Columns.Contains("StatusUpdatedBy") && row["StatusUpdatedBy"] is not DBNull ? row["StatusUpdatedBy"].ToString() : null;
            
            sites.Add(new ActiveSite(siteName.Trim(), statusUpdatedAt, statusUpdatedBy));
        }

        return new SitePollResult(sites);
    }

    /// <summary>
    /// Records a (best-effort, non-fatal on failure) failover audit/history row in the configured
    /// history table, attributing the change to this watcher instance (its own
    /// <see cref="Settings.SystemName"/>) and this machine.
    /// </summary>
    public void AddHistoryRecord(string? previousActive, string newActive, string reason)
    {
        // The caller identity is capped at 128 characters, so a long system or machine name is cut
        // off at the end.
        string changedBy = Truncate(
            string.IsNullOrWhiteSpace(m_settings.SystemName)
                ? $"FailoverWatcher@{Environment.MachineName}"
                : $"FailoverWatcher/{m_settings.SystemName.Trim()}@{Environment.MachineName}",
            MaxChangedByLength);

        try
        {
            using AdoDataConnection connection = OpenConnection();
            
            // Values go in as {0}..{3} parameters and not as text spliced into the SQL; the
            // doubled braces keep them literal inside the interpolated string.
            connection.ExecuteNonQuery(
                $"INSERT INTO [{m_settings.HistoryTableName?.Replace("]", "]]")}] (PreviousActive, NewActive, ChangedBy, Reason) VALUES ({{0}}, {{1}}, {{2}}, {{3}})",
                previousActive is null ? DBNull.Value : Truncate(previousActive, MaxActiveNameLength),
                Truncate(newActive, MaxActiveNameLength), changedBy, Truncate(reason, MaxReasonLength));
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a history write problem never undoes or blocks
            // a switch that already happened.
            m_logger.LogError(ex, "Failed to write failover history record \"{reason}\": {message}", reason, ex.Message);
        }
    }

    private AdoDataConnection OpenConnection() => new AdoDataConnection(m_settings.ConnectionString, m_settings.DataProviderString);

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair sitting on the limit can be split in half.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length > maxLength ? value[..maxLength] : value;
}
