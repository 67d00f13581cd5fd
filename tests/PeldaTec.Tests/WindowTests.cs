/*
 * Tests that drive the visible history window, the channel tabs and buttons, the channel picker
 * and the options dialog through their controls. Private fields and overridden mouse and key
 * handlers are reached by reflection through ProgramHarness, so clicks and key presses run without
 * real input. Each test checks the shown rows, the active history item, the window title, the
 * clipboard or the saved settings. Start with strings seeds the history in that order, so the last
 * one is the newest.
 */
namespace PeldaTec.Tests;

public class WindowTests
{
    /// <summary>
    /// Only visible rows count, because the form keeps a list of row controls and hides the unused
    /// ones.
    /// </summary>
    private static List<ClipboardHistoryRow> VisibleRows(FormHiddenClipboard form) =>
        ProgramHarness.Field<List<ClipboardHistoryRow>>(form, "_historyRows").Where(row => row.Visible).ToList();

    /// <summary>
    /// A click is a down followed by an up at the same point, so handlers that act on release also
    /// run.
    /// </summary>
    private static void Click(Control control, MouseButtons button)
    {
        var args = new MouseEventArgs(button, 1, 10, 10, 0);
        ProgramHarness.Call(control, "OnMouseDown", args);
        ProgramHarness.Call(control, "OnMouseUp", args);
    }

    [Fact]
    public void HistoryWindow_ShowsRowsNewestFirst_AndAClickSelects()
    {
        using var program = new ProgramHarness(settings => settings.ShowClipboards = true);
        FormHiddenClipboard form = program.Start("one", "two", "three");

        Assert.True(form.Visible);
        List<ClipboardHistoryRow> rows = VisibleRows(form);
        // Seeded "one", "two", "three" are listed newest first, so row 0 is "three" and row 2 is
        // "one".
        Assert.Equal(new[] { "three", "two", "one" }, rows.Select(row => row.Item!.DataText));

        Click(rows[2], MouseButtons.Left);
        // The history index runs in the same order as the rows, so clicking row 2 selects index 2,
        // which is "one".
        Assert.Equal(2, form.History.CurrentHistoryIndex);
        Assert.Equal("one", form.History.CurrentClipboardItem.DataText);
    }

    [Fact]
    public void ContextMenu_MakeActiveWritesBackWithoutACopy_AndDeleteRemovesTheFile()
    {
        using var program = new ProgramHarness(settings => settings.ShowClipboards = true);
        FormHiddenClipboard form = program.Start("one", "two", "three");
        ContextMenuStrip menu = ProgramHarness.Field<ContextMenuStrip>(form, "_itemContextMenu");

        // A right click on row 2 picks "one" as the target of the item menu, and Items[0] makes it
        // active.
        Click(VisibleRows(form)[2], MouseButtons.Right);
        menu.Items[0].PerformClick();
        menu.Close();
        Assert.Equal("one", ProgramHarness.ReadClipboardText());
        ProgramHarness.Pump(700);
        // After the write-back, "one" moves to the top and the others keep their order, and no
        // fourth item appears from the copy.
        Assert.Equal(new[] { "one", "three", "two" }, VisibleRows(form).Select(row => row.Item!.DataText));

        // Index 1 is now "three", and its Id is taken before deletion so the item's file path can
        // still be built afterwards.
        Guid deleted = form.History.GetItems()[1].Id;
        Click(VisibleRows(form)[1], MouseButtons.Right);
        menu.Items[1].PerformClick();
        menu.Close();
        Assert.Equal(new[] { "one", "two" }, VisibleRows(form).Select(row => row.Item!.DataText));
        // Deleting through the menu removes the item's file in channel 0 as well as its row.
        Assert.False(File.Exists(ClipboardHistoryStore.GetItemPath(0, deleted)));
    }

    [Fact]
    public void Drag_WhileAnotherProgramHoldsTheClipboard_LaterCopiesAreStillRecorded()
    {
        using var program = new ProgramHarness(settings => settings.ShowClipboards = true);
        FormHiddenClipboard form = program.Start("one", "two");
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The holder thread opens the clipboard and keeps it open until release is set, so any
        // write during the drag fails.
        var holder = new Thread(() =>
        {
            ClipboardNative.OpenClipboard(IntPtr.Zero);
            held.Set();
            release.Wait();
            ClipboardNative.CloseClipboard();
        });
        holder.Start();
        held.Wait();

        // A press and a move out of the drag rectangle start the drag, whose clipboard write fails.
        var args = new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0);
        // Moving the cursor from 100,100 to 300,300 between the down and the move is meant to go
        // past the drag threshold.
        ClipboardHistoryRow row = VisibleRows(form)[1];
        Cursor.Position = new Point(100, 100);
        ProgramHarness.Call(row, "OnMouseDown", args);
        Cursor.Position = new Point(300, 300);
        ProgramHarness.Call(row, "OnMouseMove", args);
        // The clipboard is freed only after the failed drag, and the later copy of "three" must
        // still be recorded.
        release.Set();
        holder.Join();

        ProgramHarness.CopyText("three");
        Assert.True(ProgramHarness.PumpUntil(() => form.History.CurrentClipboardItem.DataText == "three"));
    }

    [Fact]
    public void ChannelButtonsAndTabs_SwitchChannels_EachKeepingItsHistory()
    {
        using var program = new ProgramHarness(settings => settings.ShowClipboards = true);
        FormHiddenClipboard form = program.Start("in channel 0");

        // A new channel gets index 1 here, becomes active with an empty history, and later copies
        // go into it.
        ProgramHarness.Find<Button>(form, "buttonAddChannel").PerformClick();
        Assert.Equal("PeldaTec — Channel 1", form.Text);
        Assert.Equal(0, form.History.Count);
        ProgramHarness.CopyText("in channel 1");
        Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));

        FlowLayoutPanel tabs = ProgramHarness.Find<FlowLayoutPanel>(form, "flowChannelTabs");
        // The tabs are labelled with channel indexes in ascending order.
        Assert.Equal(new[] { "0", "1" }, tabs.Controls.Cast<Control>().Select(tab => tab.Text));
        ((Button)tabs.Controls[0]).PerformClick();
        // Switching back to channel 0 restores its history and puts its current item back on the
        // clipboard.
        Assert.Equal("in channel 0", form.History.CurrentClipboardItem.DataText);
        Assert.Equal("in channel 0", ProgramHarness.ReadClipboardText());

        program.Stop();
        form = program.Start();
        // Channel 0 was the last one made active, so the restart opens on it.
        Assert.Equal("PeldaTec — Channel 0", form.Text);
        ((Button)ProgramHarness.Find<FlowLayoutPanel>(form, "flowChannelTabs").Controls[1]).PerformClick();
        Assert.Equal("in channel 1", form.History.CurrentClipboardItem.DataText);

        ProgramHarness.Find<Button>(form, "buttonDeleteChannel").PerformClick();
        Assert.Equal("PeldaTec — Channel 0", form.Text);
        // Deleting channel 1 switches back to channel 0 and removes channel 1's stored history.
        Assert.False(ClipboardHistoryStore.ChannelHistoryExists(1));
    }

    [Fact]
    public void Channels_LowestFreeIndex_FallToTheOneBelow_KeepTheLast_AndRebuildTheList()
    {
        using var program = new ProgramHarness();
        var settings = new AppSettings();
        var history = new ClipboardHistory();
        var channels = new ClipboardChannels();
        // Channel 0 is the starting channel, and each SwitchTo to an unknown index adds it, giving
        // 0, 2 and 5.
        channels.Load(settings);

        channels.SwitchTo(2, history, settings);
        channels.SwitchTo(5, history, settings);
        // AddChannel takes the lowest free index, which here is 1, not 6.
        Assert.True(channels.AddChannel(history, settings));
        Assert.Equal(1, channels.ActiveIndex);

        channels.SwitchTo(5, history, settings);
        Assert.True(channels.DeleteActiveChannel(history, settings));
        // Deleting channel 5 falls to the nearest lower index, 2, and saves that as the current
        // channel in the settings.
        Assert.Equal(2, channels.ActiveIndex);
        Assert.Equal(2, AppSettings.Load().CurrentChannelIndex);

        // Whether the channels file is missing or corrupt, a reload is expected to rebuild the
        // list 0, 1 and 2.
        foreach (string content in new[] { null, "{ corrupt" })
        {
            if (content == null)
            {
                File.Delete(ClipboardChannels.ChannelsFilePath);
            }
            else
            {
                File.WriteAllText(ClipboardChannels.ChannelsFilePath, content);
            }

            var reloaded = new ClipboardChannels();
            reloaded.Load(settings);
            Assert.Equal(new[] { 0, 1, 2 }, reloaded.Indexes);
        }

        channels.SwitchTo(0, history, settings);
        // Channel 0 has no lower neighbour, so deleting it moves to 1, and deleting 1 then moves
        // to 2.
        Assert.True(channels.DeleteActiveChannel(history, settings));
        Assert.Equal(1, channels.ActiveIndex);
        Assert.True(channels.DeleteActiveChannel(history, settings));
        // Deleting the last channel left is refused and leaves the list as it is.
        Assert.False(channels.DeleteActiveChannel(history, settings));
        Assert.Equal(new[] { 2 }, channels.Indexes);
    }

    [Fact]
    public void ChannelPicker_FromItsHotkey_SwitchesToThePickedChannel()
    {
        using var program = new ProgramHarness(settings => settings.ChannelListShortcut = Keys.F9);
        FormHiddenClipboard form = program.Start();
        var channels = ProgramHarness.Field<ClipboardChannels>(form, "_channels");
        channels.SwitchTo(3, form.History, ProgramHarness.Field<AppSettings>(form, "_settings"));

        // The sent hotkey is expected to open the picker, and the wait below holds until the form
        // has created it.
        ProgramHarness.Send("hotkey 0x0 0x78");
        Assert.True(ProgramHarness.PumpUntil(() => ProgramHarness.Field<FormChannelPicker?>(form, "_formChannelPicker") != null));
        FormChannelPicker picker = ProgramHarness.Field<FormChannelPicker>(form, "_formChannelPicker");
        ListBox list = ProgramHarness.Find<ListBox>(picker, "listBoxChannels");
        // The picker lists each channel and marks the active one, here channel 3.
        Assert.Equal(new[] { "Channel 0", "Channel 3  (active)" }, list.Items.Cast<string>());

        picker.PickChannel(0);
        Assert.Equal("PeldaTec — Channel 0", form.Text);
        // The picker closes after a choice, either by hiding or by being disposed.
        Assert.True(ProgramHarness.PumpUntil(() => picker.IsDisposed || !picker.Visible));
    }

    [Fact]
    public void Options_SavesValidValues_AndRefusesAnInvalidShortcut()
    {
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start("one", "two", "three");
        // Items[0] of the tray menu opens the options dialog.
        ProgramHarness.Field<ContextMenuStrip>(form, "_trayContextMenu").Items[0].PerformClick();
        FormOptions options = ProgramHarness.Field<FormOptions>(form, "_formOptions");
        TextBox paste = ProgramHarness.Find<TextBox>(options, "textBoxPasteShortcut");
        Assert.Equal("Ctrl + V", paste.Text);

        // Shift plus a letter has neither Ctrl nor Alt and no function key, so Save refuses it and
        // leaves the saved paste shortcut unchanged.
        ProgramHarness.Call(paste, "OnKeyDown", new KeyEventArgs(Keys.Shift | Keys.A));
        ProgramHarness.Find<Button>(options, "buttonSave").PerformClick();
        Assert.Equal("Paste shortcut must include Ctrl or Alt unless it uses a function key (F1 to F24).",
            ProgramHarness.Find<Label>(options, "labelValidationError").Text);
        Assert.Equal(Keys.Control | Keys.V, AppSettings.Load().PasteShortcut);

        ProgramHarness.Call(paste, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.B));
        // A lone F8 is allowed because function keys need no modifier.
        ProgramHarness.Call(ProgramHarness.Find<TextBox>(options, "textBoxOptionsShortcut"), "OnKeyDown", new KeyEventArgs(Keys.F8));
        ProgramHarness.Find<NumericUpDown>(options, "numericMaximumHistory").Value = 2;
        ProgramHarness.Find<Button>(options, "buttonSave").PerformClick();

        AppSettings saved = AppSettings.Load();
        Assert.Equal(Keys.Control | Keys.B, saved.PasteShortcut);
        Assert.Equal(Keys.F8, saved.OptionsShortcut);
        Assert.Equal(2, saved.MaximumHistoryCount);
        // Lowering the limit to 2 trims the three seeded items to two at once.
        Assert.Equal(2, form.History.Count);
        // The footer shows the paste and copy shortcuts as they stand after Save.
        Assert.Equal("Ctrl + B  |  Ctrl + C", ProgramHarness.Find<Label>(form, "labelFooterKeys").Text);
        Assert.True(options.IsDisposed || !options.Visible);
    }
}
