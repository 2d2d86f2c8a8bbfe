using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using ToolsCommon;

namespace FailoverWatcher;

/// <summary>
/// Reads and writes the role-defining data the watcher needs from the co-installed host service's
/// <c>.exe.config</c> files, and parses the role each connection string denotes.
/// </summary>
/// <remarks>
/// Only the <c>value</c> attribute of an existing <c>ConnectionString</c> setting is ever written. The target
/// (switched-to) role's connection string comes from <see cref="ToolsCommon.HostServiceSettingsBase.FieldConnectionString"/>/
/// <see cref="ToolsCommon.HostServiceSettingsBase.PeerConnectionString"/> and is written verbatim, so an
/// already-encrypted value passes through unchanged.
/// </remarks>
public class ConfigFileUpdater(Settings settings, ILogger logger)
{
    private Settings m_settings = settings;
    private ILogger m_logger = logger;

    /// <summary>
    /// <c>.exe.config</c> file name template where <c>{0}</c> is an application name.
    /// </summary>
    public const string ConfigFileNameTemplate = "{0}.exe.config";

    /// <summary>Default cached-configuration folder name under an installation folder.</summary>
    public const string DefaultConfigurationCacheFolder = "ConfigurationCache";

    /// <summary>Default cached-configuration file name.</summary>
    public const string DefaultCachedConfigurationFile = "SystemConfiguration.xml";

    /// <summary>
    /// Gets path of the host service install folder that contains the configuration files this instance reads.
    /// </summary>
    public string GetInstallPath() => HostService.GetInstallPath(m_settings);

    /// <summary>
    /// Gets path of the named application's <c>.exe.config</c> file within <see cref="GetInstallPath"/>.
    /// </summary>
    public string GetConfigFilePath(string appName) => Path.Combine(GetInstallPath(), string.Format(ConfigFileNameTemplate, appName));

    /// <summary>
    /// Reads the stored connection string for <paramref name="appName"/> from its config file, or <c>null</c> if the
    /// file cannot be found or does not contain a <c>ConnectionString</c> system setting.
    /// </summary>
    public string? ReadConnectionString(string appName)
    {
        string configFile = GetConfigFilePath(appName);

        if (!File.Exists(configFile))
            return null;

        XDocument serviceConfig = XDocument.Load(configFile);
        
        // XML is loaded without preserving whitespace here, which is fine because this read only
        // inspects the value and never writes the document back.
        return GetSystemSettingElement(serviceConfig, "ConnectionString")
            ?.Attribute("value")?.Value;
    }

    /// <summary>
    /// Reads the <c>SystemName</c> system setting from the host service's own (<see cref="Settings.HostService"/>)
    /// <c>.exe.config</c> file, or <c>null</c> when the file or setting cannot be found or is empty.
    /// </summary>
    public string? ReadHostSystemName()
    {
        string configFile = GetConfigFilePath(m_settings.HostService);

        if (!File.Exists(configFile))
            return null;

        XDocument serviceConfig = XDocument.Load(configFile);
        string? systemName = GetSystemSettingElement(serviceConfig, "SystemName")
            ?.Attribute("value")?.Value;

        // Whitespace-only names count as absent, so callers see null instead of an empty or padded
        // system name.
        return string.IsNullOrWhiteSpace(systemName) ? null : systemName.Trim();
    }

    /// <summary>
    /// Parses the failover role (<see cref="FailoverRole.Field"/> or <see cref="FailoverRole.Peer"/>) a
    /// given connection string corresponds to via case-insensitive comparison against the
    /// configured <see cref="ToolsCommon.HostServiceSettingsBase.FieldConnectionString"/>/<see cref="ToolsCommon.HostServiceSettingsBase.PeerConnectionString"/>, or
    /// <see cref="FailoverRole.Unknown"/> when it matches neither.
    /// </summary>
    public FailoverRole GetRoleForConnectionString(string connectionString)
    {
        // Field is checked first, so if Field and Peer are configured with equal strings (ignoring
        // case and outer whitespace) every match reports Field.
        if (ConnectionStringsEqual(connectionString, m_settings.FieldConnectionString))
            return FailoverRole.Field;

        if (ConnectionStringsEqual(connectionString, m_settings.PeerConnectionString))
            return FailoverRole.Peer;

        // An empty or missing config value also lands here, since it equals neither configured
        // string unless one of those is empty too.
        return FailoverRole.Unknown;
    }

    /// <summary>
    /// Gets the configured connection string for a given role (<see cref="FailoverRole.Field"/>
    /// or <see cref="FailoverRole.Peer"/>).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="role"/> is <see cref="FailoverRole.Unknown"/>.</exception>
    public string GetConnectionStringForRole(FailoverRole role) => role switch
    {
        FailoverRole.Field => m_settings.FieldConnectionString,
        FailoverRole.Peer => m_settings.PeerConnectionString,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Cannot target an unknown failover role")
    };

    /// <summary>
    /// Gets the host service's current role, judged from the connection string in its own
    /// (<see cref="Settings.HostService"/>) <c>.exe.config</c> file.
    /// </summary>
    public FailoverRole GetCurrentRole() => GetRoleForConnectionString(ReadConnectionString(m_settings.HostService)!);

    /// <summary>
    /// Updates a given application's stored <c>ConnectionString</c> (in its <c>.exe.config</c>) to a specified
    /// value, preserving the file's existing formatting and all other settings. Backs the original
    /// file up to <c>&lt;config file&gt;.bak</c>, and writes the new contents to a temporary file that is
    /// promoted with <see cref="File.Replace(string, string, string?)"/> so a mid-write crash
    /// cannot leave the active file truncated.
    /// </summary>
    /// <exception cref="FileNotFoundException">Thrown when <paramref name="appName"/>'s config file does not exist.</exception>
    /// <exception cref="InvalidOperationException">Thrown when <paramref name="appName"/>'s config file has no <c>ConnectionString</c> system setting, or verification of the written value fails.</exception>
    public void UpdateConnectionString(string appName, string connectionString)
    {
        string configFile = GetConfigFilePath(appName);

        if (!File.Exists(configFile))
            throw new FileNotFoundException($"Configuration file \"{configFile}\" cannot be found.", configFile);

        // PreserveWhitespace keeps the file's indentation and line breaks when saved, so the
        // rewrite changes only the one attribute value.
        XDocument serviceConfig = XDocument.Load(configFile, LoadOptions.PreserveWhitespace);
        XElement connectionStringElement = GetSystemSettingElement(serviceConfig, "ConnectionString")
            ?? throw new InvalidOperationException($"Configuration file \"{configFile}\" contains no \"systemSettings\" entry named \"ConnectionString\".");

        // The value is set on the loaded document before any file is touched, so a missing setting
        // throws before the backup or temporary file exists.
        connectionStringElement.SetAttributeValue("value", connectionString);

        string backupFile = $"{configFile}.bak";
        // The backup is overwritten on every update, so it only ever holds the contents from just
        // before the latest switch.
        File.Copy(configFile, backupFile, true);

        // Write to a temporary file and atomically promote it so the existing .exe.config is
        // never observed half-written.
        string tempFile = $"{configFile}.{Guid.NewGuid():N}.tmp";

        try
        {
            // CreateNew fails if the name already exists instead of overwriting; the GUID suffix
            // keeps this from clashing with a leftover temporary file.
            using (FileStream stream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                serviceConfig.Save(stream);   // preserves the original prolog (`<?xml version="1.0" encoding="utf-8"?>`) from load
                // Flushing to disk before the replace means the promoted file holds the full
                // contents even if power is lost right after the swap.
                stream.Flush(true);
            }

            // After a successful replace the temporary file no longer exists, so the cleanup below
            // only removes it when saving or replacing failed.
            File.Replace(tempFile, configFile, null);
        }
        finally
        {
            if (File.Exists(tempFile))
                File.Delete(tempFile);
        }

        // Verification re-reads the file from disk and compares with the same trim and case rules
        // used for role matching, so harmless whitespace or case differences still pass.
        if (!ConnectionStringsEqual(ReadConnectionString(appName), connectionString))
            throw new InvalidOperationException($"Verification failed for \"{configFile}\": connection string after update does not match target value.");

        m_logger.LogInformation("Updated \"{configFile}\" connection string, prior configuration backed up to \"{backupFile}\"", configFile, backupFile);
    }

    private static XElement? GetSystemSettingElement(XDocument serviceConfig, string settingName)
    {
        // Setting names match case-insensitively and the first match wins; a duplicate entry with
        // the same name further down is neither read nor written.
        return serviceConfig.Element("configuration")?.Element("categorizedSettings")?.Element("systemSettings")
            ?.Elements("add")
            .FirstOrDefault(element => settingName.Equals((string?)element.Attribute("name"), StringComparison.OrdinalIgnoreCase));
    }

    private static bool ConnectionStringsEqual(string? left, string? right)
    {
        // Two nulls compare equal, so a missing value matches a configured null but never a
        // configured non-empty string.
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the path of the host service's cached-configuration folder -- the configured
    /// <c>ConfigurationCachePathOverride</c> if set, otherwise the host service's
    /// <c>ConfigurationCachePath</c> system setting (relative paths are resolved against the install folder);
    /// defaults to <c>{InstallPath}/ConfigurationCache</c>.
    /// </summary>
    public string GetConfigurationCachePath()
    {
        // An override that is set is returned as is, without trimming or resolving it against the
        // install folder.
        if (!string.IsNullOrWhiteSpace(m_settings.ConfigurationCachePathOverride))
            return m_settings.ConfigurationCachePathOverride!;

        string installPath = GetInstallPath();
        string? configured = ReadHostSystemSetting("ConfigurationCachePath");

        if (string.IsNullOrWhiteSpace(configured))
            return Path.Combine(installPath, DefaultConfigurationCacheFolder);

        // A relative path is resolved against the install folder, not the process's working
        // directory, so "Cache" becomes "{InstallPath}/Cache".
        return Path.IsPathRooted(configured) ? configured : Path.Combine(installPath, configured);
    }

    /// <summary>
    /// Deletes every file matching the host service's cached-configuration base name (default
    /// <c>SystemConfiguration</c>, followed by any suffix) from its cached-configuration folder
    /// (<see cref="GetConfigurationCachePath"/>), returning the deleted full file paths. Does nothing
    /// (logging an info message) if the folder doesn't exist.
    /// </summary>
    /// <remarks>
    /// Best-effort per file: a file that cannot be deleted is logged as an error but doesn't abort the rest of the sweep.
    /// </remarks>
    public IReadOnlyList<string> ClearCachedConfiguration()
    {
        string cachePath = GetConfigurationCachePath();

        if (!Directory.Exists(cachePath))
        {
            m_logger.LogInformation("No configuration cache folder at \"{cachePath}\" -- nothing to clear", cachePath);
            return Array.Empty<string>();
        }

        string? configuredFile = ReadHostSystemSetting("CachedConfigurationFile");
        // Only the base name is kept, so "SystemConfiguration.xml" matches
        // "SystemConfiguration.xml", "SystemConfiguration.backup" and the like.
        string baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(configuredFile) ? DefaultCachedConfigurationFile : configuredFile);

        // A configured value like ".xml" has an empty base name; falling back keeps the pattern
        // from turning into ".*".
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = Path.GetFileNameWithoutExtension(DefaultCachedConfigurationFile);

        List<string> deleted = new List<string>();
        List<string> failed = new List<string>();

        // Deleting files while enumerating them is expected here; each failure is recorded and the
        // sweep carries on to the rest.
        foreach (string file in Directory.EnumerateFiles(cachePath, $"{baseName}.*"))
        {
            try
            {
                File.Delete(file);
                deleted.Add(file);
            }
            catch (Exception ex)
            {
                failed.Add(Path.GetFileName(file));
                m_logger.LogError(ex, "Failed to delete cached configuration file \"{filePath}\": {message}", file, ex.Message);
            }
        }

        // A partial failure is logged as an error because a cached file left behind can be merged
        // by the host service when it starts.
        if (failed.Count > 0)
            m_logger.LogError("Cleared {deleted:N0} cached configuration file(s) from \"{cachePath}\" but {failed:N0} could not be deleted ({failedFiles}) -- the host service may merge a stale configuration on start", deleted.Count, cachePath, failed.Count, string.Join(", ", failed));
        else if (deleted.Count > 0)
            m_logger.LogInformation("Cleared {deleted:N0} cached configuration file(s) from \"{cachePath}\"", deleted.Count, cachePath);
        else
            m_logger.LogInformation("No \"{baseName}.*\" cached configuration files found in \"{cachePath}\"", baseName, cachePath);

        return deleted;
    }

    /// <summary>
    /// Reads a named system setting's value from the host service's own (<see cref="Settings.HostService"/>)
    /// .exe.config, or <c>null</c> if the setting (or file) can't be found or is empty.
    /// </summary>
    private string? ReadHostSystemSetting(string settingName)
    {
        string configFile = GetConfigFilePath(m_settings.HostService);

        if (!File.Exists(configFile))
            return null;

        try
        {
            // Unlike the other readers, a parse failure here is logged and treated as unset, so
            // cache clearing falls back to the defaults instead of throwing.
            XDocument serviceConfig = XDocument.Load(configFile);
            string? settingValue = GetSystemSettingElement(serviceConfig, settingName)?.Attribute("value")?.Value;

            return string.IsNullOrWhiteSpace(settingValue) ? null : settingValue.Trim();
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "Failed to read \"{settingName}\" from \"{configFile}\": {message}", settingName, configFile, ex.Message);
            return null;
        }
    }
}
