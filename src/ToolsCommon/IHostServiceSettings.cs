namespace ToolsCommon;

/// <summary>
/// Defines the settings that locate a co-installed host service's installation.
/// </summary>
public interface IHostServiceSettings
{
    /// <summary>
    /// Gets the name of the host Windows service, also used for the registry install path lookup.
    /// </summary>
    string HostService { get; }

    /// <summary>
    /// Gets the default installation path for the host service, used when registry lookup fails.
    /// </summary>
    string DefaultInstallPath { get; }

    /// <summary>
    /// Gets the override for the host service installation path; blank to use the registry lookup.
    /// </summary>
    string InstallPathOverride { get; }
}
