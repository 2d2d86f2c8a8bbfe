/*
 * Registers and binds the watcher's configuration. The static DefineSettings sets a default value
 * and a description for each setting, in two categories: one whose name the caller passes and the
 * fixed FailoverDatabase category. It keeps both dynamic sections in static fields. The
 * constructor then copies every value from those cached sections into instance properties, so
 * DefineSettings must run before any Settings is created. Otherwise the static fields are null and
 * the constructor's dynamic reads throw. GetConfigApps builds the ordered list of applications
 * whose configuration files receive a connection string update, with the host service first.
 */
using Gemstone.Configuration;
using ToolsCommon;

namespace FailoverWatcher;

public class Settings : IDefineSettings, IHostServiceSettings
{
    /// <summary>
    /// The failover category name is fixed here, unlike the system category, whose name
    /// DefineSettings receives from its caller.
    /// </summary>
    public const string FailoverDatabaseCategory = "FailoverDatabase";

    /// <summary>
    /// Section for the caller-chosen category, shared by every instance; a later DefineSettings
    /// call replaces it for all Settings constructed afterwards.
    /// </summary>
    private static dynamic s_systemSection;
    /// <summary>
    /// Section for the FailoverDatabase category, set by DefineSettings and read only by the
    /// constructor.
    /// </summary>
    private static dynamic s_failoverSection;

    #region [ System ]

    public string HostService { get; set; }
    public string SystemName { get; set; }
    public string DefaultInstallPath { get; set; }
    public string InstallPathOverride { get; set; }
    public string AdditionalConfigApps { get; set; }
    public bool ClearConfigurationCache { get; set; }
    public string ConfigurationCachePathOverride { get; set; }

    public string LocalSiteName { get; set; }
    public string FieldConnectionString { get; set; }
    public string PeerConnectionString { get; set; }

    /// <summary>
    /// The service stop, kill and start timeouts and the retry delay are all in whole seconds, per
    /// their registered descriptions.
    /// </summary>
    public int ServiceStopTimeoutSeconds { get; set; }
    public int ProcessKillTimeoutSeconds { get; set; }
    public int ServiceStartTimeoutSeconds { get; set; }
    public int SwitchRetrySeconds { get; set; }
    public bool ServiceControlEnabled { get; set; }
    public bool DryRun { get; set; }

    #endregion

    #region [ FailoverDatabase ]

    public string ConnectionString { get; set; }
    public string DataProviderString { get; set; }
    public string SiteTableName { get; set; }
    public string HistoryTableName { get; set; }
    /// <summary>
    /// Unlike the other time settings, this one is in milliseconds, so the default of 2000 means a
    /// two-second poll.
    /// </summary>
    public int PollIntervalMilliseconds { get; set; }
    public int ConnectionLossWarningSeconds { get; set; }
    public string ActiveSiteQueryOverride { get; set; }

    #endregion

    /// <summary>
    /// Creates a new <see cref="Settings"/> holding each bound value, by property name, from the sections that
    /// <see cref="DefineSettings"/> set up.
    /// </summary>
    public Settings()
    {
        // Each read goes through dynamic binding, so a stored value that cannot convert to the
        // property's type throws here at run time rather than failing at compile time.
        HostService = s_systemSection.HostService;
        SystemName = s_systemSection.SystemName;
        DefaultInstallPath = s_systemSection.DefaultInstallPath;
        InstallPathOverride = s_systemSection.InstallPathOverride;
        AdditionalConfigApps = s_systemSection.AdditionalConfigApps;
        ClearConfigurationCache = s_systemSection.ClearConfigurationCache;
        ConfigurationCachePathOverride = s_systemSection.ConfigurationCachePathOverride;
        LocalSiteName = s_systemSection.LocalSiteName;
        FieldConnectionString = s_systemSection.FieldConnectionString;
        PeerConnectionString = s_systemSection.PeerConnectionString;
        ServiceStopTimeoutSeconds = s_systemSection.ServiceStopTimeoutSeconds;
        ProcessKillTimeoutSeconds = s_systemSection.ProcessKillTimeoutSeconds;
        ServiceStartTimeoutSeconds = s_systemSection.ServiceStartTimeoutSeconds;
        SwitchRetrySeconds = s_systemSection.SwitchRetrySeconds;
        ServiceControlEnabled = s_systemSection.ServiceControlEnabled;
        DryRun = s_systemSection.DryRun;
        ConnectionString = s_failoverSection.ConnectionString;
        DataProviderString = s_failoverSection.DataProviderString;
        SiteTableName = s_failoverSection.SiteTableName;
        HistoryTableName = s_failoverSection.HistoryTableName;
        PollIntervalMilliseconds = s_failoverSection.PollIntervalMilliseconds;
        ConnectionLossWarningSeconds = s_failoverSection.ConnectionLossWarningSeconds;
        ActiveSiteQueryOverride = s_failoverSection.ActiveSiteQueryOverride;
    }

    /// <summary>
    /// Assigns a (default, description) tuple to each dynamic member, and that assignment defines
    /// the setting in its section. Both sections are cached for the constructor, so this must be
    /// called once before any instance is built.
    /// </summary>
    public static void DefineSettings(Gemstone.Configuration.Settings settings, string settingsCategory)
    {
        // The section for the system settings comes from the caller's category name, so the same
        // properties can live under whatever category the host chooses.
        s_systemSection = settings[settingsCategory];

        s_systemSection.HostService = (
            "openPDC", "Name of the host Windows service to control during a failover -- also used for registry install path lookup and configuration file naming");

        // The empty default lets the description's fallback to the host service's own SystemName
        // apply when nothing is configured here.
        s_systemSection.SystemName = (
            "", "Short name identifying this watcher's system in logs and failover history, e.g., FAST or SLOW -- leave blank to adopt the host service SystemName setting when defined");

        s_systemSection.DefaultInstallPath = (
            @"C:\Program Files\openPDC\", "Default installation path for the host service, used when registry lookup fails");

        s_systemSection.InstallPathOverride = (
            "", "Override for the host service installation path -- leave blank to use Windows registry lookup");

        s_systemSection.AdditionalConfigApps = (
            "openPDCManager", "Semicolon-delimited list of additional applications whose \"{app}.exe.config\" files receive the same connection string update");

        // Defaults to true because, per its description, a configuration cache left from the other
        // role would otherwise be merged into the host service's next database load.
        s_systemSection.ClearConfigurationCache = (
            true, "Determines if cached system configuration files are deleted, while the host service is stopped, during a configuration switch -- the host service augments a database configuration load with its last known good cache, so a cache written for the other role must not survive the switch");
        s_systemSection.ConfigurationCachePathOverride = (
            "", "Override for the host service configuration cache folder -- leave blank to read \"ConfigurationCachePath\" from the host service configuration file");

        s_systemSection.LocalSiteName = (
            "", "Site name identifying the control center where this watcher instance is running -- required");

        s_systemSection.FieldConnectionString = (
            "Data Source=localhost\\SQLEXPRESS; Initial Catalog=openPDC_Field; Integrated Security=SSPI; Connect Timeout=5",
            "Connection string written to host service configuration files when this site assumes the Field role");

        s_systemSection.PeerConnectionString = (
            "Data Source=localhost\\SQLEXPRESS; Initial Catalog=openPDC_Peer; Integrated Security=SSPI; Connect Timeout=5",
            "Connection string written to host service configuration files when this site assumes the Peer role");

        s_systemSection.ServiceStopTimeoutSeconds = (
            30, "Maximum time, in seconds, to wait for the host service to stop before its process is killed");

        s_systemSection.ProcessKillTimeoutSeconds = (
            10, "Maximum time, in seconds, to wait for a killed host service process to exit before the failover attempt is abandoned");

        s_systemSection.ServiceStartTimeoutSeconds = (
            30, "Maximum time, in seconds, to wait for the host service to report running after start");

        s_systemSection.SwitchRetrySeconds = (
            30, "Minimum time, in seconds, to wait before retrying a failed configuration switch");

        s_systemSection.ServiceControlEnabled = (
            true, "Determines if the host Windows service is stopped and started during a configuration switch -- set to false for bench testing");

        s_systemSection.DryRun = (
            false, "Determines if failover actions are simulated -- when true, no service control or configuration file changes are performed");

        // Switches to the fixed failover category; every setting after this line lands in that
        // section, not the system one.
        s_failoverSection = settings[FailoverDatabaseCategory];

        s_failoverSection.ConnectionString = (
            "Data Source=localhost\\SQLEXPRESS; Initial Catalog=SSDFailover; Integrated Security=SSPI; TrustServerCertificate=true; Connect Timeout=5",
            "Connection string for the failover coordination database");

        s_failoverSection.DataProviderString = (
            "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection",
            "Data provider string for the failover coordination database");

        s_failoverSection.SiteTableName = (
            "Site", "Name of the site table in the failover coordination database that acts as the failover trigger");

        s_failoverSection.HistoryTableName = (
            "FailoverHistory", "Name of the history table in the failover coordination database that records failover events");

        s_failoverSection.PollIntervalMilliseconds = (
            2000, "Interval, in milliseconds, between polls of the failover coordination database -- sub-second intervals are supported");

        s_failoverSection.ConnectionLossWarningSeconds = (
            30, "Time, in seconds, after which continued failure to reach the failover coordination database is escalated to an error-level alarm");

        // An empty default selects the standard query built from SiteTableName, per the
        // description; any non-empty text is meant to replace it.
        s_failoverSection.ActiveSiteQueryOverride = (
            "", "Optional SQL override used to query active site rows -- leave blank to use the standard query built from the site table name");
    }

    /// <summary>
    /// Starts with HostService, then appends each AdditionalConfigApps entry that does not match a
    /// name already in the list, ignoring case. For example, with HostService "openPDC" and
    /// AdditionalConfigApps "openPDCManager; OPENPDC ;;", it returns ["openPDC", "openPDCManager"].
    /// The duplicate "OPENPDC" is dropped, and the empty entries vanish.
    /// </summary>
    public IReadOnlyList<string> GetConfigApps()
    {
        // Host service comes first to ensure it is first in the returned collection
        List<string> apps = [ HostService ];

        // Trimming and removing empty entries make stray spaces and doubled or trailing semicolons
        // harmless, and an empty setting yields only the host service.
        apps.AddRange(AdditionalConfigApps
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(app => !apps.Contains(app, StringComparer.OrdinalIgnoreCase)));

        // Returned as a read-only list, though it is a new List built on each call, so callers get
        // a fresh copy each time.
        return apps;
    }
}
