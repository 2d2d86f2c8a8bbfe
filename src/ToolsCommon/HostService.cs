using Microsoft.Win32;

namespace ToolsCommon;

/// <summary>
/// Locates the installation of a co-installed host service.
/// </summary>
public static class HostService
{
    /// <summary>
    /// Gets the host service installation path: <see cref="IHostServiceSettings.InstallPathOverride"/> when set,
    /// else (on Windows) the folder of the service executable named in the registry, else
    /// <see cref="IHostServiceSettings.DefaultInstallPath"/>.
    /// </summary>
    public static string GetInstallPath(IHostServiceSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.InstallPathOverride))
            return settings.InstallPathOverride;

        if (OperatingSystem.IsWindows() && Registry.GetValue($@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{settings.HostService}", "ImagePath", null) is string imagePath && !string.IsNullOrWhiteSpace(imagePath))
        {
            // An image path may be quoted and followed by arguments, e.g., "C:\Program Files\Host\Host.exe" -arg
            imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
            int exeEnd = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            string executable = imagePath.StartsWith('"') ? imagePath[1..].Split('"')[0] : exeEnd < 0 ? imagePath : imagePath[..(exeEnd + 4)];
            string? folder = Path.GetDirectoryName(executable);

            if (!string.IsNullOrWhiteSpace(folder))
                return folder;
        }

        return settings.DefaultInstallPath;
    }
}
