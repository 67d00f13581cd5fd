using System.Runtime.InteropServices;

namespace PeldaTec.Tests;

public class KeyboardTests
{
    private const string LeftCtrl = "0xA2";
    private const string LeftShift = "0xA0";

    private static void Feed(params string[] commands)
    {
        foreach (string command in commands)
        {
            ProgramHarness.Send(command);
        }
    }

    [Fact]
    public void PasteCycling_ForwardWrapsAndBack_ThenPastesOnRelease()
    {
        using var observer = new KeyObserver(Keys.V);
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start("one", "two", "three");
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        int y = area.Top + (area.Height / 2);
        Cursor.Position = new Point(area.Left + (area.Width / 2), y);

        Feed("key-down " + LeftCtrl, "key-down 0x56", "key-up 0x56");
        Assert.True(ProgramHarness.PumpUntil(() => form.Visible));
        Assert.True(form.Top < y && form.Bottom > y, $"popup {form.Bounds} does not span pointer y {y}");
        Assert.Equal("three", form.History.CurrentClipboardItem.DataText);

        Feed("key-down 0x56", "key-up 0x56", "key-down 0x56", "key-up 0x56", "key-down 0x56", "key-up 0x56");
        observer.WaitForInput();
        Assert.Equal("three", form.History.CurrentClipboardItem.DataText);

        Feed("key-down 0x43", "key-up 0x43");
        observer.WaitForInput();
        Assert.Equal("one", form.History.CurrentClipboardItem.DataText);
        Assert.False(observer.Saw(Keys.V));

        Feed("key-up " + LeftCtrl);
        Assert.True(ProgramHarness.PumpUntil(() => ProgramHarness.ReadClipboardText() == "one"));
        ProgramHarness.Pump(600);
        Assert.False(form.Visible);
        Assert.Equal(3, form.History.Count);
    }

    [Fact]
    public void EmptyHistory_AndDisabledProgram_LetCtrlVPass()
    {
        using var observer = new KeyObserver(Keys.V);
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start();
        string[] ctrlV = { "key-down " + LeftCtrl, "key-down 0x56", "key-up 0x56", "key-up " + LeftCtrl };
        Feed(ctrlV);
        Assert.True(ProgramHarness.PumpUntil(() => observer.Saw(Keys.V)));

        ProgramHarness.CopyText("item");
        Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));
        ProgramHarness.Field<ContextMenuStrip>(form, "_trayContextMenu").Items[2].PerformClick();
        observer.WaitForInput();
        observer.Clear();
        Feed(ctrlV);
        Assert.True(ProgramHarness.PumpUntil(() => observer.Saw(Keys.V)));
    }

    [Fact]
    public void CopyShortcut_NativePasses_CustomIsSwallowed()
    {
        using var observer = new KeyObserver(Keys.C);
        using (var program = new ProgramHarness())
        {
            program.Start("item");
            Feed("key-down " + LeftCtrl, "key-down 0x43", "key-up 0x43", "key-up " + LeftCtrl);
            observer.WaitForInput();
            Assert.True(observer.Saw(Keys.C));
        }

        using var observer2 = new KeyObserver(Keys.C);
        using (var program = new ProgramHarness(settings => settings.CopyShortcut = Keys.Control | Keys.Shift | Keys.C))
        {
            program.Start("item");
            Feed("key-down " + LeftCtrl, "key-down " + LeftShift, "key-down 0x43", "key-up 0x43", "key-up " + LeftShift, "key-up " + LeftCtrl);
            observer2.WaitForInput();
            Assert.False(observer2.Saw(Keys.C));
        }
    }

    [Fact]
    public void InjectedKey_DoesNotStartPasteMode()
    {
        using var program = new ProgramHarness();
        FormHiddenClipboard form = program.Start("item");
        GlobalKeyboardHook hook = ProgramHarness.Field<GlobalKeyboardHook>(form, "_globalKeyboardHook");

        IntPtr CallHook(uint vk, uint flags)
        {
            // A KBDLLHOOKSTRUCT as Windows hands it to the hook; 0x10 is LLKHF_INJECTED.
            IntPtr data = Marshal.AllocHGlobal(32);
            Marshal.Copy(new byte[32], 0, data, 32);
            Marshal.WriteInt32(data, 0, (int)vk);
            Marshal.WriteInt32(data, 8, (int)flags);
            try
            {
                return (IntPtr)ProgramHarness.Call(hook, "HookProc", 0, (IntPtr)0x0100, data)!;
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        CallHook(0xA2, 0x10);
        Assert.Equal(IntPtr.Zero, CallHook(0x56, 0x10));
        ProgramHarness.Pump(100);
        Assert.False(ProgramHarness.Field<bool>(form, "<IsPasteMode>k__BackingField"));

        CallHook(0xA2, 0);
        Assert.Equal((IntPtr)1, CallHook(0x56, 0));
        Assert.True(ProgramHarness.Field<bool>(form, "<IsPasteMode>k__BackingField"));
    }

    [Fact]
    public void Hotkeys_SwitchChannel_AndAHeldCombinationIsReportedAsFailed()
    {
        using var observer = new KeyObserver();
        Feed("hold-hotkey 0x2 0x79");
        observer.WaitForInput();
        using var program = new ProgramHarness(settings =>
        {
            settings.IsChannelNumberSwitchEnabled = true;
            settings.OptionsShortcut = Keys.Control | Keys.F10;
        });
        FormHiddenClipboard form = program.Start();

        Feed("hotkey 0x3 0x32");
        Assert.True(ProgramHarness.PumpUntil(() => form.Text == "PeldaTec — Channel 2"));
        Assert.Equal(2, AppSettings.Load().CurrentChannelIndex);

        var failed = (List<string>)ProgramHarness.Call(form, "RegisterShortcutHotkeys")!;
        Assert.Equal(new[] { "Options (Ctrl + F10)" }, failed);
    }
}
