using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaTec.Tests;

/// <summary>
/// Runs the program's form the way PeldaTecApplicationContext creates it, in a data folder of its
/// own, and plays the rest of the desktop: other programs copying (straight through the Win32
/// clipboard) and keys and hotkeys (through the stand-in's input FIFO).
/// </summary>
internal sealed class ProgramHarness : IDisposable
{
    public const string F12 = "0x7B";

    public ProgramHarness(Action<AppSettings>? configure = null)
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "peldatec-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDirectory);
        if (configure != null)
        {
            AppSettings settings = AppSettings.Load();
            configure(settings);
            settings.Save();
        }
    }

    public string DataDirectory { get; }

    public FormHiddenClipboard? Form { get; private set; }

    /// <summary>Starts the form, then copies each text and waits until the program has recorded it.</summary>
    public FormHiddenClipboard Start(params string[] copies)
    {
        FormHiddenClipboard form = Form = new FormHiddenClipboard();
        form.Visible = true;
        Pump(100);
        foreach (string text in copies)
        {
            CopyText(text);
            Assert.True(PumpUntil(() => form.History.CurrentClipboardItem.DataText == text));
        }

        return form;
    }

    public void Stop()
    {
        if (Form == null)
        {
            return;
        }

        Form.ExitApplication();
        Pump(50);
        Form.Dispose();
        Form = null;
    }

    public void Dispose() => Stop();

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static object? Call(object target, string name, params object[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, arguments);

    public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

    public static void Pump(int milliseconds) => PumpUntil(() => false, milliseconds);

    public static bool PumpUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            if (condition())
            {
                return true;
            }

            Thread.Sleep(10);
        }

        return condition();
    }

    /// <summary>One line of input for the Win32 stand-in (see README).</summary>
    public static void Send(string command)
    {
        string path = Environment.GetEnvironmentVariable("WIN32_STANDIN_INPUT")
            ?? throw new InvalidOperationException("WIN32_STANDIN_INPUT is not set; run the tests as the README says.");
        using var fifo = new FileStream(path, FileMode.Open, FileAccess.Write);
        byte[] line = System.Text.Encoding.UTF8.GetBytes(command + "\n");
        fifo.Write(line, 0, line.Length);
    }

    public static void CopyText(string text) =>
        Copy(ClipboardNative.CF_UNICODETEXT, System.Text.Encoding.Unicode.GetBytes(text + "\0"));

    public static void CopyFiles(params string[] paths)
    {
        // DROPFILES: the offset of the list, a point, fNC and fWide, then NUL-terminated paths.
        byte[] list = System.Text.Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0");
        byte[] data = new byte[20 + list.Length];
        BitConverter.GetBytes(20).CopyTo(data, 0);
        BitConverter.GetBytes(1).CopyTo(data, 16);
        list.CopyTo(data, 20);
        Copy(ClipboardNative.CF_HDROP, data);
    }

    public static void CopyImage(Color color, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
        // A .bmp file is a 14-byte file header followed by the packed DIB.
        Copy(ClipboardNative.CF_DIB, stream.ToArray().Skip(14).ToArray());
    }

    public static void Copy(uint format, byte[] data)
    {
        Assert.True(ClipboardNative.OpenClipboard(IntPtr.Zero));
        try
        {
            ClipboardNative.EmptyClipboard();
            IntPtr handle = ClipboardNative.GlobalAlloc(0x0042, (UIntPtr)data.Length);
            Marshal.Copy(data, 0, ClipboardNative.GlobalLock(handle), data.Length);
            ClipboardNative.GlobalUnlock(handle);
            ClipboardNative.SetClipboardData(format, handle);
        }
        finally
        {
            ClipboardNative.CloseClipboard();
        }
    }

    public static string? ReadClipboardText() => ReadClipboard(ClipboardNative.CF_UNICODETEXT) is byte[] data
        ? System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0')
        : null;

    public static byte[]? ReadClipboard(uint format)
    {
        Assert.True(ClipboardNative.OpenClipboard(IntPtr.Zero));
        try
        {
            IntPtr handle = ClipboardNative.GetClipboardData(format);
            if (handle == IntPtr.Zero)
            {
                return null;
            }

            byte[] data = new byte[(int)ClipboardNative.GlobalSize(handle).ToUInt64()];
            Marshal.Copy(ClipboardNative.GlobalLock(handle), data, 0, data.Length);
            ClipboardNative.GlobalUnlock(handle);
            return data;
        }
        finally
        {
            ClipboardNative.CloseClipboard();
        }
    }

    public static object? ReadRunValue()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        return key?.GetValue("PeldaTec");
    }
}

/// <summary>
/// A second low-level hook, installed before the program's, so it sees only the keys that the
/// program's hook passes on.
/// </summary>
internal sealed class KeyObserver : IDisposable
{
    private readonly GlobalKeyboardHook _hook = new GlobalKeyboardHook();
    private readonly List<Keys> _keys = new List<Keys>();

    public KeyObserver(params Keys[] keys)
    {
        _hook.SetHookedKeys(keys.Concat(new[] { Keys.F12 }));
        _hook.KeyDown += (_, e) =>
        {
            lock (_keys)
            {
                _keys.Add(e.KeyCode);
            }
        };
        _hook.Hook();
    }

    public bool Saw(Keys key)
    {
        lock (_keys)
        {
            return _keys.Contains(key);
        }
    }

    public void Clear()
    {
        lock (_keys)
        {
            _keys.Clear();
        }
    }

    /// <summary>Sends F12 after the keys before it, and waits until it has passed.</summary>
    public void WaitForInput()
    {
        lock (_keys)
        {
            _keys.Remove(Keys.F12);
        }

        ProgramHarness.Send("key-down " + ProgramHarness.F12);
        ProgramHarness.Send("key-up " + ProgramHarness.F12);
        Assert.True(ProgramHarness.PumpUntil(() => Saw(Keys.F12)));
        ProgramHarness.Pump(50);
    }

    public void Dispose() => _hook.Unhook();
}
