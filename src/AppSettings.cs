using System.Text.Json;

namespace PeldaTec;

/// <summary>
/// The user's settings, kept as one JSON file beside the history folder.
/// </summary>
public sealed class AppSettings
{
    public int CurrentChannelIndex { get; set; }
    public int MaximumHistoryCount { get; set; } = ClipboardHistory.VisibleItemLimit;
    public int DeleteHistoryOlderThanDays { get; set; }
    public bool IsDeleteHistoryOnCloseEnabled { get; set; }
    public bool ShowClipboards { get; set; }
    public bool StartWithWindows { get; set; }
    public bool IsPeldaTecEnabled { get; set; } = true;
    public bool DoesSuppressClipboardPreviewOnCopy { get; set; }
    public bool IsChannelNumberSwitchEnabled { get; set; }
    public Keys PasteShortcut { get; set; } = Keys.Control | Keys.V;
    public Keys CopyShortcut { get; set; } = Keys.Control | Keys.C;
    public Keys OptionsShortcut { get; set; }
    public Keys ShowClipboardsShortcut { get; set; }
    public Keys EnableDisableShortcut { get; set; }
    public Keys ChannelListShortcut { get; set; }
    public Keys ChannelNumberSwitchModifiers { get; set; } = Keys.Control | Keys.Alt;

    public static string SettingsFilePath => Path.Combine(ClipboardHistoryStore.RootDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), JsonOptions) ?? new AppSettings();
            }
        }
        catch
        {
            // An unreadable file gives the defaults; the next Save replaces it.
            return new AppSettings();
        }

        // A first start writes the defaults, so the file is there to edit.
        var settings = new AppSettings();
        settings.Save();
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ClipboardHistoryStore.RootDirectory);
            File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch
        {
            // Like the history files, a failed write does not stop the program.
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
