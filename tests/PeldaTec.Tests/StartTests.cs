/*
 * Tests that start the program through ProgramHarness and check its startup state and what it
 * keeps across a Stop and a new Start. The harness can preset settings before the program runs,
 * and Start returns the hidden history form. Copies made by the test reach the form only while
 * messages are pumped, so each check of the history waits with PumpUntil. Settings, channels and
 * history are read back from disk after Stop to show what persists.
 */
namespace PeldaTec.Tests;

public class StartTests
{
    [Fact]
    public void Start_WritesSettingsAndChannels_AndListensToTheClipboard()
    {
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start();

        // Start alone is expected to create both the settings file and the channels file, before
        // anything has been copied.
        Assert.True(File.Exists(AppSettings.SettingsFilePath));
        Assert.True(File.Exists(ClipboardChannels.ChannelsFilePath));
        // The form starts hidden because ShowClipboards is not set in the default settings.
        Assert.False(form.Visible);

        ProgramHarness.CopyText("copied after start");
        // The copy reaches the form through the message loop, so the test pumps until the history
        // holds exactly one item.
        Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));
        Assert.Equal("copied after start", form.History.CurrentClipboardItem.DataText);
    }

    [Fact]
    public void Settings_KeptAcrossRestart_AndDefaultsFromACorruptFile()
    {
        using var program = new ProgramHarness(settings =>
        {
            settings.MaximumHistoryCount = 42;
            settings.PasteShortcut = Keys.Control | Keys.Shift | Keys.V;
            settings.IsChannelNumberSwitchEnabled = true;
        });

        // The constructor's callback has already saved these values, so a fresh Load shows they
        // survive a round trip through the file.
        AppSettings restored = AppSettings.Load();
        Assert.Equal(42, restored.MaximumHistoryCount);
        Assert.Equal(Keys.Control | Keys.Shift | Keys.V, restored.PasteShortcut);
        Assert.True(restored.IsChannelNumberSwitchEnabled);

        // Broken JSON must not throw from Load; every field below is expected to fall back to its
        // default.
        File.WriteAllText(AppSettings.SettingsFilePath, "{ not json");
        AppSettings defaults = AppSettings.Load();
        Assert.Equal(ClipboardHistory.VisibleItemLimit, defaults.MaximumHistoryCount);
        Assert.Equal(Keys.Control | Keys.V, defaults.PasteShortcut);
        Assert.Equal(Keys.Control | Keys.C, defaults.CopyShortcut);
        Assert.Equal(Keys.Control | Keys.Alt, defaults.ChannelNumberSwitchModifiers);
        Assert.True(defaults.IsPeldaTecEnabled);
    }

    [Fact]
    public void StartWithWindows_AppliedAtStart()
    {
        using (var program = new ProgramHarness(settings => settings.StartWithWindows = true))
        {
            program.Start();
            // With the option on, Start writes a run-at-startup value, and IsType also fails if
            // that value is null.
            Assert.IsType<string>(ProgramHarness.ReadRunValue());
            Assert.True(AppSettings.Load().StartWithWindows);
        }

        // A second harness with the option off shows that Start removes the value rather than
        // leaving the earlier one in place.
        using (var program = new ProgramHarness(settings => settings.StartWithWindows = false))
        {
            program.Start();
            Assert.Null(ProgramHarness.ReadRunValue());
        }
    }

    [Fact]
    public void TrayMenu_DisableStopsRecording_AndShowClipboardsIsKept()
    {
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start();
        ContextMenuStrip tray = ProgramHarness.Field<ContextMenuStrip>(form, "_trayContextMenu");
        ToolStripItem enableDisable = tray.Items[2];

        // Items[2] is the enable and disable entry, and its text flips to offer the opposite
        // action.
        enableDisable.PerformClick();
        Assert.Equal("Enable PeldaTec", enableDisable.Text);
        Assert.Equal("PeldaTec (Disabled)", ProgramHarness.Field<NotifyIcon>(form, "_notifyIcon").Text);
        ProgramHarness.CopyText("not recorded");
        // A fixed pump is used here because nothing is expected to arrive, and PumpUntil has no
        // event to wait for.
        ProgramHarness.Pump(600);
        Assert.Equal(0, form.History.Count);

        enableDisable.PerformClick();
        ProgramHarness.CopyText("recorded");
        Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));

        ((ToolStripMenuItem)tray.Items[1]).Checked = true;
        // Checking the Show Clipboards item shows the window at once, and Stop saves
        // ShowClipboards, so the next Start opens visible.
        Assert.True(form.Visible);
        program.Stop();
        Assert.True(AppSettings.Load().ShowClipboards);
        Assert.True(program.Start().Visible);
    }

    [Fact]
    public void Exit_SavesTheActiveChannelAndHistory_OrDeletesItWhenConfigured()
    {
        using (var program = new ProgramHarness(settings => settings.IsChannelNumberSwitchEnabled = true))
        {
            FormHiddenClipboard form = program.Start();
            // The sent hotkey is expected to switch to channel 4, which the window title confirms
            // once the message has been handled.
            ProgramHarness.Send("hotkey 0x3 0x34");
            Assert.True(ProgramHarness.PumpUntil(() => form.Text == "PeldaTec — Channel 4"));
            ProgramHarness.CopyText("kept in channel 4");
            Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));
            program.Stop();

            // The item copied into channel 4 comes back after a restart, so Stop must have saved
            // both the active channel and its history.
            Assert.Equal("kept in channel 4", program.Start().History.CurrentClipboardItem.DataText);
        }

        using var deleting = new ProgramHarness(settings => settings.IsDeleteHistoryOnCloseEnabled = true);
        FormHiddenClipboard deletingForm = deleting.Start();
        ProgramHarness.CopyText("deleted on exit");
        Assert.True(ProgramHarness.PumpUntil(() => deletingForm.History.Count == 1));
        // The try/finally resets the static flag even when an assertion fails, so a failure here
        // cannot block saves in later tests.
        try
        {
            deleting.Stop();
            // With delete-on-close enabled, Stop removes channel 0's history and the channels file
            // as well.
            Assert.False(ClipboardHistoryStore.ChannelHistoryExists(0));
            Assert.False(File.Exists(ClipboardChannels.ChannelsFilePath));
        }
        finally
        {
            // The wipe stops every later save in this process, as it does when the program exits.
            typeof(ClipboardHistoryStore).GetField("_persistSuppressed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, 0);
        }
    }
}
