using Microsoft.Win32;

namespace PeldaTec;

/// <summary>
/// Keeps the tray icon out of the overflow area: Windows 11 stores one entry per tray icon under
/// Control Panel\NotifyIconSettings, and this marks the entries of this executable as promoted.
/// </summary>
public static class TrayIconPromoter
{
    private const string NotifyIconSettingsPath = @"Control Panel\NotifyIconSettings";

    public static void PromoteCurrentExecutable()
    {
        try
        {
            using RegistryKey? settings = Registry.CurrentUser.OpenSubKey(NotifyIconSettingsPath);
            if (settings == null)
            {
                return;
            }

            string executablePath = Application.ExecutablePath;
            foreach (string name in settings.GetSubKeyNames())
            {
                using RegistryKey? entry = settings.OpenSubKey(name, writable: true);
                if (entry?.GetValue("ExecutablePath") is string path &&
                    string.Equals(path, executablePath, StringComparison.OrdinalIgnoreCase))
                {
                    entry.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                }
            }
        }
        catch
        {
            // Promotion is a convenience; the icon works without it.
        }
    }
}
