using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelbeDor.Bootstrapper;

/// <summary>Records the per-user install with Windows as an entry of its uninstall list.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsIntegration
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelbeDor Launcher";

    public static void Register(string install, string version)
    {
        // The entry lives under HKEY_CURRENT_USER because the install is per user and needs no
        // administrator rights; writing it again on a re-run updates the version in place.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey, writable: true);
        key.SetValue("DisplayName", "MelbeDor Launcher");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "MelbeDor");
        key.SetValue("InstallLocation", install);
        key.SetValue("DisplayIcon", Path.Combine(install, "MelbeDor.Client.exe"));
    }

    /// <summary>Removes the entry, if any, once its install folder is gone.</summary>
    public static void Unregister() =>
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
}
