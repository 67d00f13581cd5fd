/*
 * Registers the owner form's window as a clipboard format listener and raises ClipboardUpdated
 * when an update message reaches ProcessMessage. Registration follows the owner's handle: it
 * starts when a handle exists or is created, and it is removed when the handle is destroyed or on
 * Dispose. Events fire only for messages the owner passes to ProcessMessage.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PeldaTec;

public sealed class ClipboardManager : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private readonly Form _owner;
    private bool _listening;
    private bool _ignoreChanges;
    private bool _disposed;

    public event EventHandler? ClipboardUpdated;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public ClipboardManager(Form owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));

        // Follow the owner's handle, since the listener is bound to it
        _owner.HandleCreated += Owner_HandleCreated;
        _owner.HandleDestroyed += Owner_HandleDestroyed;

        if (_owner.IsHandleCreated)
        {
            StartListening();
        }
    }

    /// <summary>
    /// While set, ProcessMessage still consumes update messages but raises no event.
    /// </summary>
    public void IgnoreChanges(bool ignore)
    {
        _ignoreChanges = ignore;
    }

    /// <summary>
    /// Returns true for every clipboard update, even while changes are ignored, and false for all
    /// other messages.
    /// </summary>
    public bool ProcessMessage(ref Message m)
    {
        if (m.Msg != WM_CLIPBOARDUPDATE)
        {
            return false;
        }

        if (!_ignoreChanges)
        {
            ClipboardUpdated?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so any repeated Dispose call returns early.
        _disposed = true;
        _owner.HandleCreated -= Owner_HandleCreated;
        _owner.HandleDestroyed -= Owner_HandleDestroyed;
        StopListening();
    }

    private void Owner_HandleCreated(object? sender, EventArgs e)
    {
        StartListening();
    }

    private void Owner_HandleDestroyed(object? sender, EventArgs e)
    {
        StopListening();
    }

    private void StartListening()
    {
        if (_listening || !_owner.IsHandleCreated)
        {
            return;
        }

        // If registration fails, _listening stays false, so a later HandleCreated retries it.
        if (AddClipboardFormatListener(_owner.Handle))
        {
            _listening = true;
        }
    }

    private void StopListening()
    {
        // When not listening or no handle exists, only the flag is reset, so StartListening can
        // register again later.
        if (!_listening || !_owner.IsHandleCreated)
        {
            _listening = false;
            return;
        }

        RemoveClipboardFormatListener(_owner.Handle);
        _listening = false;
    }
}
