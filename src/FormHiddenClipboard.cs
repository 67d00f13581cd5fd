/*
 * A topmost clipboard-history window that records each clipboard change into the active numbered
 * channel and lets the user pick an older item with global keys. Clipboard updates from
 * ClipboardManager are debounced by timerClipboardEvents and stored by RecordClipboardChange,
 * which may show the window briefly until timerHideForm hides it. A global keyboard hook starts
 * paste mode on the paste shortcut, and each later press cycles the selection. Releasing the
 * shortcut's modifiers writes the chosen item to the clipboard and sends a paste keystroke.
 * Hotkeys registered on the window handle arrive through WndProc for options, the pinned-open
 * toggle, enabling, and channel switching. All of this shares _settings, History, _channels and
 * the IsPasteMode flag.
 */
namespace PeldaTec;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using Timer = System.Windows.Forms.Timer;

public class FormHiddenClipboard : Form
{
    /// <summary>
    /// Native calls for system-wide hotkeys and for finding and activating the window under the
    /// cursor after a drag; only the hotkey calls record a last error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// OR-ed into the extended window style in CreateParams, so the window is topmost from the
    /// moment its handle is created.
    /// </summary>
    private const int WS_EX_TOPMOST = 0x00000008;
    /// <summary>
    /// Ten minutes between the periodic age and size cleanups of the history.
    /// </summary>
    private const int HistoryCleanupIntervalMilliseconds = 600_000;
    private const uint GA_ROOT = 0x2;
    /// <summary>
    /// The message Windows posts when a registered hotkey fires; its WParam carries the id that was
    /// passed to RegisterHotKey.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Ids 1 to 4 belong to fixed features. Channel digits use ChannelNumberHotkeyIdBase plus the
    /// digit, so ids 10 to 19 cover digits 0 to 9 without clashing with the fixed ids.
    /// </summary>
    private const int OptionsHotkeyId = 1;
    private const int ShowClipboardsHotkeyId = 2;
    private const int EnableDisableHotkeyId = 3;
    private const int ChannelListHotkeyId = 4;
    private const int ChannelNumberHotkeyIdBase = 10;
    /// <summary>
    /// Modifier bits in the form RegisterHotKey expects. ModNoRepeat is added to every
    /// registration, so holding a hotkey down fires it only once.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;

    private GlobalKeyboardHook? _globalKeyboardHook;
    private ClipboardManager? _clipboardManager;
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _trayContextMenu;
    private ContextMenuStrip? _itemContextMenu;
    private ToolStripMenuItem? _optionsMenuItem;
    private ToolStripMenuItem? _showClipboardsMenuItem;
    private ToolStripMenuItem? _enableDisableMenuItem;
    private ToolStripMenuItem? _startWithWindowsMenuItem;
    private FormOptions? _formOptions;
    private FormChannelPicker? _formChannelPicker;
    /// <summary>
    /// The item whose row opened the item context menu; Make Active and Delete act on it and then
    /// clear it.
    /// </summary>
    private ClipboardItem? _contextMenuItem;
    private Icon? _trayIcon;
    /// <summary>
    /// Counts re-reads of a clipboard change that gave an empty item. It is reset to zero by each
    /// new clipboard event and after each recording.
    /// </summary>
    private int _clipboardRetryCount;
    /// <summary>
    /// Set only by the exit paths. While false, a user close only hides the window, and
    /// RunCleanupTasks still refreshes the list.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Guards against a second drag starting while DoDragDrop is still running.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// SetVisibleCore lets the window become visible only while this is true, so every show and
    /// hide must go through ShowFormElement or HideClipboardWindow.
    /// </summary>
    private bool _isWindowRequested;
    /// <summary>
    /// True while the Options window is capturing a new shortcut. The hook and the hotkeys stay off
    /// during capture, so the pressed keys reach that window instead of triggering features.
    /// </summary>
    private bool _isShortcutCaptureActive;
    private Timer? _historyCleanupTimer;

    private IContainer? components = null;
    private Panel panelChannels;
    private FlowLayoutPanel flowChannelTabs;
    private Button buttonAddChannel;
    private Button buttonDeleteChannel;
    private Panel panelList;
    private Panel panelFooter;
    private Label labelFooterKeys;
    private Label labelFooterHint;
    private Timer timerClipboardEvents;
    private Timer timerHideForm;

    /// <summary>
    /// Replaced by AppSettings.Load in LoadPersistedState. Code that runs before that call sees
    /// default settings.
    /// </summary>
    private AppSettings _settings = new AppSettings();
    private readonly ClipboardChannels _channels = new ClipboardChannels();
    private readonly List<ClipboardHistoryRow> _historyRows = new List<ClipboardHistoryRow>();
    /// <summary>
    /// Holds only the ids whose RegisterHotKey call succeeded, so UnregisterShortcutHotkeys frees
    /// just those.
    /// </summary>
    private readonly HashSet<int> _registeredHotkeyIds = new HashSet<int>();

    /// <summary>
    /// True from the first paste-shortcut press until the paste shortcut's modifiers are released
    /// or CancelKeyboardModes runs. While it is true, the hide timer and clipboard previews leave
    /// the window alone.
    /// </summary>
    private bool IsPasteMode { get; set; }

    private bool IsCopyMode { get; set; }

    private bool IsShowClipboardsEnabled => _settings.ShowClipboards;

    /// <summary>
    /// When the window is not pinned open, showing it does not take focus. The application the user
    /// is pasting into therefore keeps the keyboard focus.
    /// </summary>
    protected override bool ShowWithoutActivation => !IsShowClipboardsEnabled;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams createParams = base.CreateParams;
            createParams.ExStyle |= WS_EX_TOPMOST;
            return createParams;
        }
    }

    /// <summary>
    /// The active channel's items. Channel switches load other channels into this same instance
    /// through _channels. The attributes keep it out of designer serialization.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ClipboardHistory History { get; set; } = new ClipboardHistory();

    /// <summary>
    /// Controls are built first. Persisted state is loaded before the hook, tray and channel setup,
    /// because they all read _settings.
    /// </summary>
    public FormHiddenClipboard()
    {
        InitializeComponent();
        ApplyWindowIcon();
        this.KeyPreview = true;
        this.KeyDown += FormHiddenClipboard_FormKeyDown;
        LoadPersistedState();
        StartHistoryCleanupTimer();
        SetupKeyboardHooks();
        SetupClipboardListener();
        SetupSystemTray();
        SetupItemContextMenu();
        SetupChannelControls();
        RefreshChannelTabs();
        RefreshHistoryList();
        // A 250 ms debounce. The timer stays stopped until the first clipboard event starts it.
        this.timerClipboardEvents.Interval = 250;
        this.timerClipboardEvents.Stop();
        // Overrides the designer's 400 ms, so the first automatic hide waits 3000 ms.
        // timerHideForm_Tick lowers later waits to 1500 ms.
        this.timerHideForm.Interval = 3000;
        // Pinned-open mode shows the window centred at once. Otherwise the window is marked as not
        // requested and the hide timer starts.
        if (IsShowClipboardsEnabled)
        {
            this.StartPosition = FormStartPosition.CenterScreen;
            ShowFormElement();
        }
        else
        {
            _isWindowRequested = false;
            this.timerHideForm.Start();
        }
    }

    /// <summary>
    /// A handle is forced even while the window stays hidden, so hotkey registration in
    /// OnHandleCreated and the clipboard listener get a window. The window becomes visible only
    /// when it was requested, which also keeps the automatic show at startup from displaying it.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (!IsHandleCreated)
        {
            CreateHandle();
        }

        base.SetVisibleCore(value && _isWindowRequested);
    }

    /// <summary>
    /// The maximum count is set before the active channel's history is loaded, and cleanup then
    /// trims the result. The startup registration is then made to match the saved setting in
    /// whichever direction differs.
    /// </summary>
    private void LoadPersistedState()
    {
        _settings = AppSettings.Load();
        _channels.Load(_settings);
        History.SetMaximumHistoryCount(_settings.MaximumHistoryCount);
        _channels.LoadActiveHistory(History);
        ClipboardHistoryStore.CleanupOrphanPreviewsAcrossChannels();
        RunCleanupTasks();

        // If SetEnabled fails here, SetupSystemTray later copies StartupManager.IsEnabled back
        // into the setting, so the setting follows the actual state.
        if (_settings.StartWithWindows && !StartupManager.IsEnabled)
        {
            StartupManager.SetEnabled(true);
        }
        else if (!_settings.StartWithWindows && StartupManager.IsEnabled)
        {
            StartupManager.SetEnabled(false);
        }
    }

    private void SetupChannelControls()
    {
        this.buttonAddChannel.Click += ButtonAddChannel_Click;
        this.buttonDeleteChannel.Click += ButtonDeleteChannel_Click;
    }

    /// <summary>
    /// Both the CanAdd check and a false result from AddChannel leave the tabs and list untouched.
    /// </summary>
    private void ButtonAddChannel_Click(object? sender, EventArgs e)
    {
        if (!_channels.CanAdd)
        {
            return;
        }

        if (!_channels.AddChannel(History, _settings))
        {
            return;
        }

        AfterChannelChanged();
    }

    private void ButtonDeleteChannel_Click(object? sender, EventArgs e)
    {
        if (!_channels.CanDelete)
        {
            return;
        }

        if (!_channels.DeleteActiveChannel(History, _settings))
        {
            return;
        }

        AfterChannelChanged();
    }

    private void ChannelTab_Click(object? sender, EventArgs e)
    {
        if (sender is not Button { Tag: int channelIndex })
        {
            return;
        }

        SwitchToChannel(channelIndex);
    }

    /// <summary>
    /// A false result for the already active index ends here. A false result for any other index
    /// still runs AfterChannelChanged, so the tabs and title are redrawn from the channel state as
    /// it stands.
    /// </summary>
    private void SwitchToChannel(int channelIndex)
    {
        if (!_channels.SwitchTo(channelIndex, History, _settings))
        {
            if (_channels.ActiveIndex == channelIndex)
            {
                return;
            }
        }

        AfterChannelChanged();
    }

    /// <summary>
    /// History is the same object after a switch but now holds another channel's items. The limit
    /// is applied again and cleanup runs before the channel's current item goes onto the clipboard
    /// and the view is rebuilt.
    /// </summary>
    private void AfterChannelChanged()
    {
        History.SetMaximumHistoryCount(_settings.MaximumHistoryCount);
        RunCleanupTasks();
        ApplyActiveChannelClipboard();
        RefreshChannelTabs();
        RefreshHistoryList();
        UpdateWindowTitle();
    }

    /// <summary>
    /// Writes the channel's current item to the clipboard while changes are ignored, so the write
    /// is not recorded again as a new copy. Ignoring ends after 400 ms, or at once if the write
    /// throws. When History.CanPaste is false, the clipboard is left unchanged.
    /// </summary>
    private void ApplyActiveChannelClipboard()
    {
        if (!History.CanPaste)
        {
            return;
        }

        try
        {
            _clipboardManager?.IgnoreChanges(true);
            History.UpdateClipboard();
            ScheduleStopIgnoringClipboardChanges();
        }
        catch
        {
            _clipboardManager?.IgnoreChanges(false);
        }
    }

    private void RefreshChannelTabs()
    {
        this.flowChannelTabs.SuspendLayout();
        // The old tabs are disposed, which also removes them from the strip, with the bold font
        // that the active tab was given.
        foreach (Control oldTab in this.flowChannelTabs.Controls.Cast<Control>().ToList())
        {
            Font oldFont = oldTab.Font;
            oldTab.Dispose();
            // Only the active tab's bold font was created here. The others return the inherited
            // font of the strip, which must stay alive.
            if (oldFont.Bold)
            {
                oldFont.Dispose();
            }
        }

        // One 36×28 button per channel index. Tag holds the index that ChannelTab_Click reads
        // back, and the active tab gets a tinted background and a bold font.
        foreach (int index in _channels.Indexes)
        {
            bool isActive = index == _channels.ActiveIndex;
            Button tab = new Button
            {
                Text = index.ToString(),
                Tag = index,
                Width = 36,
                Height = 28,
                Margin = new Padding(0, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = !isActive
            };

            if (isActive)
            {
                tab.BackColor = Color.FromArgb(220, 232, 248);
                tab.Font = new Font(tab.Font, FontStyle.Bold);
            }

            tab.Click += ChannelTab_Click;
            this.flowChannelTabs.Controls.Add(tab);
        }

        this.flowChannelTabs.ResumeLayout();
        // Add is disabled at the channel limit, while Delete is hidden rather than disabled when
        // the active channel cannot be deleted.
        this.buttonAddChannel.Enabled = _channels.CanAdd;
        this.buttonDeleteChannel.Visible = _channels.CanDelete;
        UpdateWindowTitle();
    }

    private void UpdateWindowTitle()
    {
        this.Text = $"PeldaTec — Channel {_channels.ActiveIndex}";
    }

    /// <summary>
    /// Only one picker exists at a time. A second request brings the open picker forward, and
    /// FormClosed clears the field so the next request builds a fresh list of indexes. The picker
    /// switches channels through the SwitchToChannel callback and is owned by this form.
    /// </summary>
    private void ShowChannelPickerWindow()
    {
        if (_formChannelPicker != null && !_formChannelPicker.IsDisposed)
        {
            _formChannelPicker.Activate();
            _formChannelPicker.BringToFront();
            return;
        }

        _formChannelPicker = new FormChannelPicker(_channels.Indexes, _channels.ActiveIndex, SwitchToChannel);
        _formChannelPicker.FormClosed += (_, _) => _formChannelPicker = null;
        _formChannelPicker.Show(this);
        _formChannelPicker.Activate();
    }

    private void StartHistoryCleanupTimer()
    {
        _historyCleanupTimer = new Timer
        {
            Interval = HistoryCleanupIntervalMilliseconds
        };
        _historyCleanupTimer.Tick += HistoryCleanupTimer_Tick;
        _historyCleanupTimer.Start();
    }

    private void HistoryCleanupTimer_Tick(object? sender, EventArgs e)
    {
        RunCleanupTasks();
    }

    /// <summary>
    /// Items past the age limit are removed first, then the history is trimmed to the maximum
    /// count. History is persisted only when either step removed something. The list is not
    /// refreshed while closing or before the handle exists, as during the constructor.
    /// </summary>
    private void RunCleanupTasks()
    {
        History.SetMaximumHistoryCount(_settings.MaximumHistoryCount);
        bool didDeleteHistoryItems = History.RemoveItemsOlderThanDays(_settings.DeleteHistoryOlderThanDays);
        bool didTrimHistory = History.TrimToMaximumHistory();

        if (!didDeleteHistoryItems && !didTrimHistory)
        {
            return;
        }

        History.Persist();

        if (!_allowClose && IsHandleCreated)
        {
            RefreshHistoryList();
        }
    }

    /// <summary>
    /// Replaces the designer's resource icon with the icon file next to the executable when it
    /// exists. The old icon is disposed only after the new one is assigned.
    /// </summary>
    private void ApplyWindowIcon()
    {
        string iconPath = Path.Combine(AppContext.BaseDirectory, "velvaria-swirl.ico");
        if (!File.Exists(iconPath))
        {
            return;
        }

        var oldIcon = this.Icon;
        this.Icon = new Icon(iconPath);
        oldIcon?.Dispose();
    }

    /// <summary>
    /// One menu is shared by all history rows; HistoryRow_ContextMenuRequested records which item
    /// it targets.
    /// </summary>
    private void SetupItemContextMenu()
    {
        ToolStripMenuItem makeActiveMenuItem = new ToolStripMenuItem("Make Active");
        makeActiveMenuItem.Click += MakeActiveMenuItem_Click;
        ToolStripMenuItem deleteMenuItem = new ToolStripMenuItem("Delete");
        deleteMenuItem.Click += DeleteMenuItem_Click;

        _itemContextMenu = new ContextMenuStrip();
        _itemContextMenu.Items.Add(makeActiveMenuItem);
        _itemContextMenu.Items.Add(deleteMenuItem);
    }

    /// <summary>
    /// Events are attached before the hook is installed, and the key filter is set before
    /// ApplyKeyboardHookState may install it.
    /// </summary>
    public void SetupKeyboardHooks()
    {
        _globalKeyboardHook = new GlobalKeyboardHook();
        _globalKeyboardHook.ModifiersReleased += GlobalKeyboardHook_ModifiersReleased;
        _globalKeyboardHook.KeyDown += GlobalKeyboardHook_KeyDown;
        UpdateHookedKeys();
        ApplyKeyboardHookState();
    }

    /// <summary>
    /// Only the bare key codes are hooked; for example, Ctrl+V and Ctrl+C give V and C. A shortcut
    /// set to None adds nothing, and a copy key equal to the paste key is not added twice.
    /// </summary>
    private void UpdateHookedKeys()
    {
        if (_globalKeyboardHook == null)
        {
            return;
        }

        var hookedKeys = new List<Keys>();
        Keys pasteKeyCode = ShortcutKeys.GetKeyCode(_settings.PasteShortcut);
        Keys copyKeyCode = ShortcutKeys.GetKeyCode(_settings.CopyShortcut);

        if (pasteKeyCode != Keys.None)
        {
            hookedKeys.Add(pasteKeyCode);
        }

        if (copyKeyCode != Keys.None && copyKeyCode != pasteKeyCode)
        {
            hookedKeys.Add(copyKeyCode);
        }

        _globalKeyboardHook.SetHookedKeys(hookedKeys);
    }

    /// <summary>
    /// The hook should be installed only when the feature is enabled and no shortcut capture is
    /// running. When it already matches that state, nothing changes. Key state is reset before the
    /// hook is installed again.
    /// </summary>
    private void ApplyKeyboardHookState()
    {
        if (_globalKeyboardHook == null)
        {
            return;
        }

        bool shouldBeHooked = _settings.IsPeldaTecEnabled && !_isShortcutCaptureActive;
        if (shouldBeHooked == _globalKeyboardHook.IsHooked)
        {
            return;
        }

        if (!shouldBeHooked)
        {
            _globalKeyboardHook.Unhook();
        }
        else
        {
            _globalKeyboardHook.ResetKeyState();
            _globalKeyboardHook.Hook();
        }
    }

    /// <summary>
    /// WndProc passes every message it does not consume to this manager, and its updates go through
    /// the debounce timer.
    /// </summary>
    private void SetupClipboardListener()
    {
        _clipboardManager = new ClipboardManager(this);
        _clipboardManager.ClipboardUpdated += ClipboardManager_ClipboardUpdated;
    }

    /// <summary>
    /// The tray icon starts hidden and is made visible by ActivateTrayIcon once a handle exists.
    /// Menu texts and shortcut hints are filled in last, after every item exists.
    /// </summary>
    private void SetupSystemTray()
    {
        _optionsMenuItem = new ToolStripMenuItem("Options");
        _optionsMenuItem.Click += TrayOptionsMenuItem_Click;

        _showClipboardsMenuItem = new ToolStripMenuItem("Show Clipboards")
        {
            CheckOnClick = true,
            Checked = _settings.ShowClipboards
        };
        _showClipboardsMenuItem.CheckedChanged += ShowClipboardsMenuItem_CheckedChanged;

        _enableDisableMenuItem = new ToolStripMenuItem();
        _enableDisableMenuItem.Click += EnableDisableMenuItem_Click;

        // The startup setting is taken from StartupManager's actual state rather than from the
        // saved file.
        bool startupEnabled = StartupManager.IsEnabled;
        _settings.StartWithWindows = startupEnabled;

        _startWithWindowsMenuItem = new ToolStripMenuItem("Start with Windows")
        {
            CheckOnClick = true,
            Checked = startupEnabled
        };
        _startWithWindowsMenuItem.CheckedChanged += StartWithWindowsMenuItem_CheckedChanged;

        ToolStripMenuItem exitMenuItem = new ToolStripMenuItem("Exit");
        exitMenuItem.Click += TrayExitMenuItem_Click;

        _trayContextMenu = new ContextMenuStrip();
        _trayContextMenu.Items.Add(_optionsMenuItem);
        _trayContextMenu.Items.Add(_showClipboardsMenuItem);
        _trayContextMenu.Items.Add(_enableDisableMenuItem);
        _trayContextMenu.Items.Add(_startWithWindowsMenuItem);
        _trayContextMenu.Items.Add(new ToolStripSeparator());
        _trayContextMenu.Items.Add(exitMenuItem);

        _trayIcon = CreateTrayIcon();
        _notifyIcon = new NotifyIcon
        {
            Icon = _trayIcon,
            Text = "PeldaTec",
            Visible = false,
            ContextMenuStrip = _trayContextMenu
        };
        _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

        UpdateEnabledStateDisplay();
        UpdateShortcutDisplay();
    }

    private void UpdateEnabledStateDisplay()
    {
        bool isEnabled = _settings.IsPeldaTecEnabled;

        if (_enableDisableMenuItem != null)
        {
            _enableDisableMenuItem.Text = isEnabled ? "Disable PeldaTec" : "Enable PeldaTec";
        }

        if (_notifyIcon != null)
        {
            _notifyIcon.Text = isEnabled ? "PeldaTec" : "PeldaTec (Disabled)";
        }
    }

    /// <summary>
    /// The hint uses the paste shortcut's modifiers for both keys. With Ctrl+V and Ctrl+C it names
    /// 'V' and 'C' after the Ctrl text, depending on what ShortcutKeys returns. If paste is off,
    /// the footer shows the copy shortcut and a note instead.
    /// </summary>
    private void UpdateShortcutDisplay()
    {
        SetMenuItemShortcutText(_optionsMenuItem, _settings.OptionsShortcut);
        SetMenuItemShortcutText(_showClipboardsMenuItem, _settings.ShowClipboardsShortcut);
        SetMenuItemShortcutText(_enableDisableMenuItem, _settings.EnableDisableShortcut);

        Keys pasteShortcut = _settings.PasteShortcut;
        Keys copyShortcut = _settings.CopyShortcut;

        if (pasteShortcut == Keys.None)
        {
            labelFooterKeys.Text = ShortcutKeys.ToDisplayText(copyShortcut);
            labelFooterHint.Text = "The paste shortcut is turned off in Options.";
            return;
        }

        string pasteKeyName = ShortcutKeys.GetKeyName(ShortcutKeys.GetKeyCode(pasteShortcut));
        string modifierText = ShortcutKeys.ToModifierDisplayText(pasteShortcut);

        labelFooterKeys.Text = copyShortcut == Keys.None
            ? ShortcutKeys.ToDisplayText(pasteShortcut)
            : $"{ShortcutKeys.ToDisplayText(pasteShortcut)}  |  {ShortcutKeys.ToDisplayText(copyShortcut)}";

        labelFooterHint.Text = copyShortcut == Keys.None
            ? $"Hold {modifierText} while pressing '{pasteKeyName}' to cycle through history."
            : $"Hold {modifierText} while pressing '{pasteKeyName}' or '{ShortcutKeys.GetKeyName(ShortcutKeys.GetKeyCode(copyShortcut))}' to cycle through history.";
    }

    /// <summary>
    /// Only the menu's displayed text changes; the keys act through RegisterHotKey, not through the
    /// menu.
    /// </summary>
    private static void SetMenuItemShortcutText(ToolStripMenuItem? menuItem, Keys shortcut)
    {
        if (menuItem == null)
        {
            return;
        }

        menuItem.ShortcutKeyDisplayString = shortcut == Keys.None ? null : ShortcutKeys.ToDisplayText(shortcut);
        menuItem.ShowShortcutKeys = shortcut != Keys.None;
    }

    /// <summary>
    /// Hotkeys need a window handle, so they are registered here. Tray activation is queued with
    /// BeginInvoke so it runs after handle creation has finished.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RegisterShortcutHotkeys();
        BeginInvoke(new Action(ActivateTrayIcon));
    }

    private void ActivateTrayIcon()
    {
        if (_notifyIcon == null)
        {
            return;
        }

        _notifyIcon.Visible = true;
        PromoteTrayIconWithRetry();
    }

    /// <summary>
    /// One immediate call and six more at 500 ms intervals, about three seconds in all. The timer
    /// counts down through the captured attemptsRemaining and disposes itself after its sixth tick.
    /// </summary>
    private void PromoteTrayIconWithRetry()
    {
        TrayIconPromoter.PromoteCurrentExecutable();

        int attemptsRemaining = 6;
        var promoteTimer = new Timer { Interval = 500 };
        promoteTimer.Tick += (_, _) =>
        {
            TrayIconPromoter.PromoteCurrentExecutable();
            if (--attemptsRemaining <= 0)
            {
                promoteTimer.Stop();
                promoteTimer.Dispose();
            }
        };
        promoteTimer.Start();
    }

    /// <summary>
    /// Builds a 16×16 icon from the icon file. Otherwise it uses a clone of the system application
    /// icon, so OnFormClosing can dispose _trayIcon without disposing the shared system instance.
    /// </summary>
    private static Icon CreateTrayIcon()
    {
        string iconPath = Path.Combine(AppContext.BaseDirectory, "velvaria-swirl.ico");
        if (!File.Exists(iconPath))
        {
            return (Icon)SystemIcons.Application.Clone();
        }

        try
        {
            using var loadedIcon = new Icon(iconPath);
            return new Icon(loadedIcon, 16, 16);
        }
        catch
        {
            return (Icon)SystemIcons.Application.Clone();
        }
    }

    /// <summary>
    /// CheckedChanged fires only when the value changes, so a double-click while the window is
    /// already pinned open does nothing.
    /// </summary>
    private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
    {
        if (_showClipboardsMenuItem == null)
        {
            return;
        }

        _showClipboardsMenuItem.Checked = true;
    }

    /// <summary>
    /// The choice is saved at once. Unpinning during paste mode leaves the window up, and
    /// CompletePasteSelection hides it when the paste ends.
    /// </summary>
    private void ShowClipboardsMenuItem_CheckedChanged(object? sender, EventArgs e)
    {
        if (_showClipboardsMenuItem == null)
        {
            return;
        }

        _settings.ShowClipboards = _showClipboardsMenuItem.Checked;
        _settings.Save();

        if (_settings.ShowClipboards)
        {
            timerHideForm.Stop();
            ShowFormElement();
            RefreshHistoryList();
        }
        else if (!IsPasteMode)
        {
            HideClipboardWindow();
        }
    }

    /// <summary>
    /// When SetEnabled fails, the check mark is reset to the real state with the handler detached.
    /// Without that, the reset would call SetEnabled again.
    /// </summary>
    private void StartWithWindowsMenuItem_CheckedChanged(object? sender, EventArgs e)
    {
        if (_startWithWindowsMenuItem == null)
        {
            return;
        }

        bool startWithWindows = _startWithWindowsMenuItem.Checked;
        if (!StartupManager.SetEnabled(startWithWindows))
        {
            _startWithWindowsMenuItem.CheckedChanged -= StartWithWindowsMenuItem_CheckedChanged;
            _startWithWindowsMenuItem.Checked = StartupManager.IsEnabled;
            _startWithWindowsMenuItem.CheckedChanged += StartWithWindowsMenuItem_CheckedChanged;
            return;
        }

        _settings.StartWithWindows = startWithWindows;
        _settings.Save();
    }

    private void EnableDisableMenuItem_Click(object? sender, EventArgs e)
    {
        SetPeldaTecEnabled(!_settings.IsPeldaTecEnabled, isNotificationShown: false);
    }

    private void ToggleShowClipboards()
    {
        if (_showClipboardsMenuItem == null)
        {
            return;
        }

        _showClipboardsMenuItem.Checked = !_showClipboardsMenuItem.Checked;
    }

    /// <summary>
    /// Disabling cancels the paste and copy modes before the hook is removed, since the hook
    /// reports the modifier release that would end them. The balloon tip appears only on the hotkey
    /// path.
    /// </summary>
    private void SetPeldaTecEnabled(bool isEnabled, bool isNotificationShown)
    {
        _settings.IsPeldaTecEnabled = isEnabled;
        _settings.Save();

        if (!isEnabled)
        {
            CancelKeyboardModes();
        }

        ApplyKeyboardHookState();
        UpdateEnabledStateDisplay();

        if (isNotificationShown && _notifyIcon != null)
        {
            string message = isEnabled ? "PeldaTec is enabled." : "PeldaTec is disabled.";
            _notifyIcon.ShowBalloonTip(2000, "PeldaTec", message, ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Leaves paste mode without pasting. The window is hidden only when it is not pinned open.
    /// </summary>
    private void CancelKeyboardModes()
    {
        IsCopyMode = false;

        if (!IsPasteMode)
        {
            return;
        }

        IsPasteMode = false;

        if (!IsShowClipboardsEnabled)
        {
            HideClipboardWindow();
            timerHideForm.Stop();
        }
    }

    private void TrayOptionsMenuItem_Click(object? sender, EventArgs e)
    {
        ShowOptionsWindow();
    }

    /// <summary>
    /// One Options window is reused; FormClosed clears the field so the next request creates and
    /// binds a new one. A minimized window is restored before it is activated.
    /// </summary>
    private void ShowOptionsWindow()
    {
        if (_formOptions == null || _formOptions.IsDisposed)
        {
            _formOptions = new FormOptions();
            _formOptions.Bind(_settings, OptionsSettingsChanged, OptionsShortcutCaptureChanged);
            _formOptions.FormClosed += (_, _) => _formOptions = null;
        }

        if (_formOptions.WindowState == FormWindowState.Minimized)
        {
            _formOptions.WindowState = FormWindowState.Normal;
        }

        _formOptions.Show();
        _formOptions.Activate();
        _formOptions.BringToFront();
    }

    /// <summary>
    /// Cleanup runs first under the new limits, and open modes are cancelled before the hooked keys
    /// change. RegisterShortcutHotkeys unregisters every hotkey before registering the new ones.
    /// All failures are reported in a single warning.
    /// </summary>
    private void OptionsSettingsChanged()
    {
        RunCleanupTasks();
        CancelKeyboardModes();
        UpdateHookedKeys();
        UpdateShortcutDisplay();
        var failedShortcuts = RegisterShortcutHotkeys();

        if (failedShortcuts.Count == 0)
        {
            return;
        }

        string failedShortcutLines = string.Join(Environment.NewLine, failedShortcuts);
        MessageBox.Show(
            "These shortcuts could not be registered because another program already uses them:" +
            Environment.NewLine +
            Environment.NewLine +
            failedShortcutLines,
            "PeldaTec",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Capture turns off the hotkeys and the hook, and the end of capture registers the hotkeys
    /// again. ApplyKeyboardHookState then matches the hook to the new flag.
    /// </summary>
    private void OptionsShortcutCaptureChanged(bool isCapturing)
    {
        _isShortcutCaptureActive = isCapturing;

        if (isCapturing)
        {
            CancelKeyboardModes();
            UnregisterShortcutHotkeys();
        }
        else
        {
            RegisterShortcutHotkeys();
        }

        ApplyKeyboardHookState();
    }

    /// <summary>
    /// _allowClose must be set before Close, or OnFormClosing cancels the close and only hides the
    /// window.
    /// </summary>
    private void TrayExitMenuItem_Click(object? sender, EventArgs e)
    {
        _allowClose = true;
        DeleteStoredHistoryForShutdown();
        Close();
    }

    public void ExitApplication()
    {
        _allowClose = true;
        DeleteStoredHistoryForShutdown();
        Close();
    }

    /// <summary>
    /// Runs only when history deletion on close is enabled. The clipboard timer is stopped first,
    /// so a pending change is not recorded after the files are deleted. A failure to clear the
    /// in-memory history is ignored.
    /// </summary>
    private void DeleteStoredHistoryForShutdown()
    {
        if (!_settings.IsDeleteHistoryOnCloseEnabled)
        {
            return;
        }

        timerClipboardEvents.Stop();
        ClipboardHistoryStore.DeleteHistoryFiles();

        try
        {
            History.Clear();
        }
        catch
        {
            // Best-effort cleanup when the app is exiting.
        }
    }

    private void FormHiddenClipboard_Load(object? sender, EventArgs e)
    {
        ActivateTrayIcon();
    }

    /// <summary>
    /// A hotkey message with a known id is consumed here. Every other message, including unknown
    /// hotkey ids, goes to the clipboard manager and then to the base procedure.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && HandleHotkey((int)m.WParam))
        {
            return;
        }

        _clipboardManager?.ProcessMessage(ref m);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Digit ids map back to channels by subtracting the base; for example, id 13 switches to
    /// channel 3. Ids above the base plus ClipboardChannels.MaximumIndex are not handled.
    /// </summary>
    private bool HandleHotkey(int hotkeyId)
    {
        switch (hotkeyId)
        {
            case OptionsHotkeyId:
                ShowOptionsWindow();
                return true;
            case ShowClipboardsHotkeyId:
                ToggleShowClipboards();
                return true;
            case EnableDisableHotkeyId:
                SetPeldaTecEnabled(!_settings.IsPeldaTecEnabled, isNotificationShown: true);
                return true;
            case ChannelListHotkeyId:
                ShowChannelPickerWindow();
                return true;
            default:
                if (hotkeyId >= ChannelNumberHotkeyIdBase && hotkeyId <= ChannelNumberHotkeyIdBase + ClipboardChannels.MaximumIndex)
                {
                    SwitchToChannel(hotkeyId - ChannelNumberHotkeyIdBase);
                    return true;
                }

                return false;
        }
    }

    /// <summary>
    /// Everything is unregistered first so the same ids can be registered again. With no handle or
    /// during shortcut capture, the result is an empty list. Each failure is added as a feature
    /// name followed by its shortcut text.
    /// </summary>
    private List<string> RegisterShortcutHotkeys()
    {
        var failedShortcuts = new List<string>();
        UnregisterShortcutHotkeys();

        if (!IsHandleCreated || _isShortcutCaptureActive)
        {
            return failedShortcuts;
        }

        RegisterShortcutHotkey(OptionsHotkeyId, _settings.OptionsShortcut, "Options", failedShortcuts);
        RegisterShortcutHotkey(
            ShowClipboardsHotkeyId,
            _settings.ShowClipboardsShortcut,
            "Show Clipboards Toggle",
            failedShortcuts);
        RegisterShortcutHotkey(
            EnableDisableHotkeyId,
            _settings.EnableDisableShortcut,
            "Enable / Disable PeldaTec",
            failedShortcuts);
        RegisterShortcutHotkey(
            ChannelListHotkeyId,
            _settings.ChannelListShortcut,
            "Channel list",
            failedShortcuts);
        RegisterChannelNumberHotkeys(failedShortcuts);

        return failedShortcuts;
    }

    /// <summary>
    /// Registers the ten top-row digit keys with one shared modifier set. Digits that succeed stay
    /// registered even if others fail, and any failure adds a single summary entry.
    /// </summary>
    private void RegisterChannelNumberHotkeys(List<string> failedShortcuts)
    {
        if (!_settings.IsChannelNumberSwitchEnabled)
        {
            return;
        }

        Keys modifiers = ShortcutKeys.GetModifiers(_settings.ChannelNumberSwitchModifiers);
        if (!ShortcutKeys.IsValidChannelNumberSwitchModifiers(modifiers))
        {
            return;
        }

        uint hotkeyModifiers = ToHotkeyModifiers(modifiers) | ModNoRepeat;
        bool anyFailed = false;

        for (int digit = 0; digit <= 9; digit++)
        {
            int hotkeyId = ChannelNumberHotkeyIdBase + digit;
            // Keys.D0 through Keys.D9 are consecutive, so digit 7 gives Keys.D7.
            uint virtualKey = (uint)(Keys.D0 + digit);

            if (RegisterHotKey(Handle, hotkeyId, hotkeyModifiers, virtualKey))
            {
                _registeredHotkeyIds.Add(hotkeyId);
            }
            else
            {
                anyFailed = true;
            }
        }

        if (anyFailed)
        {
            string shortcutText = ShortcutKeys.ToChannelNumberSwitchDisplayText(modifiers);
            failedShortcuts.Add($"Channel number switch ({shortcutText})");
        }
    }

    /// <summary>
    /// A shortcut set to None is skipped without counting as a failure.
    /// </summary>
    private void RegisterShortcutHotkey(
        int hotkeyId,
        Keys shortcut,
        string featureName,
        List<string> failedShortcuts)
    {
        if (shortcut == Keys.None)
        {
            return;
        }

        uint hotkeyModifiers = ToHotkeyModifiers(shortcut) | ModNoRepeat;
        uint virtualKey = (uint)ShortcutKeys.GetKeyCode(shortcut);

        if (RegisterHotKey(Handle, hotkeyId, hotkeyModifiers, virtualKey))
        {
            _registeredHotkeyIds.Add(hotkeyId);
            return;
        }

        failedShortcuts.Add($"{featureName} ({ShortcutKeys.ToDisplayText(shortcut)})");
    }

    /// <summary>
    /// Unregistering needs the handle, but the id set is cleared either way.
    /// </summary>
    private void UnregisterShortcutHotkeys()
    {
        if (IsHandleCreated)
        {
            foreach (int hotkeyId in _registeredHotkeyIds)
            {
                UnregisterHotKey(Handle, hotkeyId);
            }
        }

        _registeredHotkeyIds.Clear();
    }

    /// <summary>
    /// Maps the Keys modifier flags to MOD bits. For example, Ctrl+Shift gives 0x2 | 0x4 = 0x6, and
    /// callers add ModNoRepeat for 0x4006.
    /// </summary>
    private static uint ToHotkeyModifiers(Keys shortcut)
    {
        Keys modifiers = ShortcutKeys.GetModifiers(shortcut);
        uint hotkeyModifiers = 0;

        if ((modifiers & Keys.Control) == Keys.Control)
        {
            hotkeyModifiers |= ModControl;
        }

        if ((modifiers & Keys.Shift) == Keys.Shift)
        {
            hotkeyModifiers |= ModShift;
        }

        if ((modifiers & Keys.Alt) == Keys.Alt)
        {
            hotkeyModifiers |= ModAlt;
        }

        return hotkeyModifiers;
    }

    /// <summary>
    /// A user close without _allowClose is cancelled. In pinned-open mode the menu item is
    /// unchecked, and its handler saves the setting and hides the window. Other close reasons, and
    /// closes after _allowClose is set, run the shutdown below.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;

            if (IsShowClipboardsEnabled && _showClipboardsMenuItem != null)
            {
                _showClipboardsMenuItem.Checked = false;
                return;
            }

            HideClipboardWindow();
            return;
        }

        timerClipboardEvents.Stop();
        _historyCleanupTimer?.Stop();
        _historyCleanupTimer?.Dispose();
        _historyCleanupTimer = null;
        DeleteStoredHistoryForShutdown();
        UnregisterShortcutHotkeys();

        base.OnFormClosing(e);

        // The active channel index is saved so it is restored at the next start.
        _settings.CurrentChannelIndex = _channels.ActiveIndex;
        _settings.Save();

        // When history is deleted on close, persisting it again is skipped.
        if (!_settings.IsDeleteHistoryOnCloseEnabled)
        {
            _channels.PersistActiveHistory(History);
        }

        _globalKeyboardHook?.Unhook();
        if (_clipboardManager != null)
        {
            _clipboardManager.ClipboardUpdated -= ClipboardManager_ClipboardUpdated;
            _clipboardManager.Dispose();
            _clipboardManager = null;
        }

        if (_notifyIcon != null)
        {
            _notifyIcon.DoubleClick -= NotifyIcon_DoubleClick;
            _notifyIcon.Visible = false;
            _notifyIcon.Icon = null;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        if (_trayIcon != null)
        {
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _trayContextMenu?.Dispose();
        _trayContextMenu = null;
        _itemContextMenu?.Dispose();
        _itemContextMenu = null;

        if (_formChannelPicker is { IsDisposed: false })
        {
            _formChannelPicker.Close();
        }

        if (_formOptions is { IsDisposed: false })
        {
            _formOptions.Close();
        }
    }

    /// <summary>
    /// Copies made while the feature is disabled are not recorded. Restarting the timer makes a
    /// burst of updates within 250 ms produce a single recording.
    /// </summary>
    private void ClipboardManager_ClipboardUpdated(object? sender, EventArgs e)
    {
        if (!_settings.IsPeldaTecEnabled)
        {
            return;
        }

        _clipboardRetryCount = 0;
        timerClipboardEvents.Stop();
        timerClipboardEvents.Start();
    }

    /// <summary>
    /// The window moves near the cursor only when it is not pinned open, so a pinned window stays
    /// where the user put it. _isWindowRequested is set before Show so SetVisibleCore lets the show
    /// through.
    /// </summary>
    private void ShowFormElement(bool nearMouse = false)
    {
        this.ShowInTaskbar = false;
        if (nearMouse && !IsShowClipboardsEnabled)
        {
            MoveFormPositionNearMouse();
        }

        _isWindowRequested = true;
        Show();

        // SetVisibleCore may suppress initial show during Application.Run startup.
        if (_isWindowRequested && !Visible)
        {
            Visible = true;
        }

        BringToFront();
    }

    /// <summary>
    /// The flag is cleared first so that any later automatic show is suppressed by SetVisibleCore.
    /// </summary>
    private void HideClipboardWindow()
    {
        _isWindowRequested = false;
        Visible = false;
    }

    private void MoveFormPositionNearMouse()
    {
        Point mouse = Cursor.Position;
        Rectangle screen = Screen.FromPoint(mouse).WorkingArea;

        // The window is placed to the left of the cursor and centred on it vertically. Only the
        // left and top edges are corrected. For example, width 420 and cursor x 300 on a screen
        // whose left edge is 0 give x = -120, which moves to 300.
        int x = mouse.X - this.Width;
        int y = mouse.Y - (this.Height / 2);

        // With height 300 and cursor y 100 on a screen whose top is 0, y = -50 moves to 250, so
        // the window sits below the cursor.
        if (y < screen.Top)
        {
            y += this.Height;
        }

        if (x < screen.Left)
        {
            x += this.Width;
        }

        this.Location = new Point(x, y);
    }

    /// <summary>
    /// Calls from another thread are queued with BeginInvoke, and calls on the UI thread run at
    /// once. After disposal or before the handle exists, the action is dropped.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Rows are reused and never removed; rows beyond the item count are hidden. Rows are stacked
    /// by Top, and the window height follows the content. With the designer sizes and three
    /// 40-pixel rows, 120 + (82 + 76 + 8) = 286, which lies inside the 180 to 480 range.
    /// </summary>
    private void RefreshHistoryList()
    {
        IReadOnlyList<ClipboardItem> items = History.GetItems();
        EnsureHistoryRows(items.Count);

        int top = 0;
        for (int index = 0; index < _historyRows.Count; index++)
        {
            ClipboardHistoryRow row = _historyRows[index];

            if (index >= items.Count)
            {
                row.Visible = false;
                continue;
            }

            row.Width = Math.Max(0, panelList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            row.Visible = true;
            row.Bind(items[index], index == History.CurrentHistoryIndex);
            row.Top = top;
            top += row.Height;
        }

        panelList.AutoScrollMinSize = new Size(0, top);

        int chrome = panelFooter.Height + panelChannels.Height + 8;
        ClientSize = new Size(ClientSize.Width, Math.Min(480, Math.Max(180, top + chrome)));

        if (History.CurrentHistoryIndex >= 0 && History.CurrentHistoryIndex < items.Count)
        {
            panelList.ScrollControlIntoView(_historyRows[History.CurrentHistoryIndex]);
        }
    }

    /// <summary>
    /// The row pool only grows. Each row's events are attached once, when the row is created.
    /// </summary>
    private void EnsureHistoryRows(int count)
    {
        while (_historyRows.Count < count)
        {
            ClipboardHistoryRow row = new ClipboardHistoryRow
            {
                Width = panelList.ClientSize.Width,
                Left = 0
            };
            row.ItemSelected += HistoryRow_ItemSelected;
            row.DragRequested += HistoryRow_DragRequested;
            row.ContextMenuRequested += HistoryRow_ContextMenuRequested;
            _historyRows.Add(row);
            panelList.Controls.Add(row);
        }
    }

    /// <summary>
    /// The position is looked up from the row's item because rows are reused. A negative result
    /// means the item has left the list. This only moves the selection; the clipboard is not
    /// written here.
    /// </summary>
    private void HistoryRow_ItemSelected(object? sender, EventArgs e)
    {
        if (sender is not ClipboardHistoryRow row || row.Item == null)
        {
            return;
        }

        int listIndex = History.GetItems().ToListIndex(row.Item);
        if (listIndex < 0)
        {
            return;
        }

        History.SetCurrentClipboardItemByIndex(listIndex);
        RefreshHistoryList();
    }

    /// <summary>
    /// Rows only raise the menu while the window is visible.
    /// </summary>
    private void HistoryRow_ContextMenuRequested(object? sender, EventArgs e)
    {
        if (!Visible || _itemContextMenu == null)
        {
            return;
        }

        if (sender is not ClipboardHistoryRow row || row.Item == null)
        {
            return;
        }

        _contextMenuItem = row.Item;
        _itemContextMenu.Show(row, row.PointToClient(Cursor.Position));
    }

    /// <summary>
    /// The item is moved to the top and becomes current. The clipboard write is ignored by the
    /// listener so it does not come back as a new copy. If MakeActiveAndMoveToTop fails, the menu
    /// target is kept.
    /// </summary>
    private void MakeActiveMenuItem_Click(object? sender, EventArgs e)
    {
        if (_contextMenuItem == null)
        {
            return;
        }

        Guid itemId = _contextMenuItem.Id;
        if (!History.MakeActiveAndMoveToTop(itemId))
        {
            return;
        }

        try
        {
            _clipboardManager?.IgnoreChanges(true);
            History.UpdateClipboard();
            ScheduleStopIgnoringClipboardChanges();
        }
        catch
        {
            _clipboardManager?.IgnoreChanges(false);
        }

        RefreshHistoryList();
        _contextMenuItem = null;
    }

    private void DeleteMenuItem_Click(object? sender, EventArgs e)
    {
        if (_contextMenuItem == null)
        {
            return;
        }

        History.DeleteItem(_contextMenuItem.Id);

        RefreshHistoryList();
        _contextMenuItem = null;
    }

    /// <summary>
    /// Dragging works only in pinned-open mode, and only for items with data formats or text. The
    /// item also goes onto the clipboard first. If no target accepts the drop, a paste is sent to
    /// the window under the cursor instead.
    /// </summary>
    private void HistoryRow_DragRequested(object? sender, EventArgs e)
    {
        if (!IsShowClipboardsEnabled || _isDragging)
        {
            return;
        }

        if (sender is not ClipboardHistoryRow row || row.Item == null)
        {
            return;
        }

        if (row.Item.Formats.Count == 0 && !row.Item.HasText)
        {
            return;
        }

        DataObject? dataObject = row.Item.CreateDataObject();
        if (dataObject == null)
        {
            return;
        }

        _isDragging = true;
        try
        {
            _clipboardManager?.IgnoreChanges(true);
            row.Item.ApplyToClipboard();
            ScheduleStopIgnoringClipboardChanges();

            DragDropEffects effect = DoDragDrop(dataObject, DragDropEffects.Copy);
            if (effect == DragDropEffects.None)
            {
                PasteIntoWindowUnderCursor();
            }
        }
        catch
        {
            // Dragging can fail if the destination app rejects the data format. The clipboard
            // write can fail too, and then ignoring ends at once instead of waiting for the timer.
            _clipboardManager?.IgnoreChanges(false);
        }
        finally
        {
            _isDragging = false;
        }
    }

    /// <summary>
    /// Does nothing when the cursor is over no window, this form or one of its children. Otherwise
    /// the top-level window is activated, falling back to the window itself when GetAncestor
    /// returns zero. That window is recorded before the paste keystroke is sent.
    /// </summary>
    private void PasteIntoWindowUnderCursor()
    {
        nint targetWindow = WindowFromPoint(Cursor.Position);
        if (targetWindow == IntPtr.Zero || targetWindow == Handle || IsChildHandle(targetWindow))
        {
            return;
        }

        nint root = GetAncestor(targetWindow, GA_ROOT);
        if (root == IntPtr.Zero)
        {
            root = targetWindow;
        }

        if (root == Handle)
        {
            return;
        }

        SetForegroundWindow(root);
        _globalKeyboardHook?.RememberForegroundWindow();
        _globalKeyboardHook?.SendPasteMessage();
    }

    /// <summary>
    /// Walks the parent chain up to the top and is true if this form's handle appears in it.
    /// </summary>
    private bool IsChildHandle(nint handle)
    {
        for (nint current = handle; current != IntPtr.Zero; current = GetParent(current))
        {
            if (current == Handle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With KeyPreview on, a bare digit pressed while the window has focus switches channels. The
    /// key is suppressed so the focused control does not receive it. This is skipped in paste mode.
    /// </summary>
    private void FormHiddenClipboard_FormKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsPasteMode || !Visible || !ContainsFocus)
        {
            return;
        }

        if (e.Modifiers != Keys.None)
        {
            return;
        }

        if (!ShortcutKeys.TryGetDigit(e.KeyCode, out int channelIndex))
        {
            return;
        }

        e.Handled = true;
        e.SuppressKeyPress = true;
        SwitchToChannel(channelIndex);
    }

    /// <summary>
    /// e.Handled decides whether the hook swallows the key; unmatched keys pass through. Only the
    /// bare key codes are compared here.
    /// </summary>
    private void GlobalKeyboardHook_KeyDown(object? sender, KeyEventArgs e)
    {
        Keys pasteShortcut = _settings.PasteShortcut;
        Keys copyShortcut = _settings.CopyShortcut;
        bool isPasteShortcut = pasteShortcut != Keys.None && e.KeyCode == ShortcutKeys.GetKeyCode(pasteShortcut);
        bool isCopyShortcut = copyShortcut != Keys.None && e.KeyCode == ShortcutKeys.GetKeyCode(copyShortcut);

        // Starting paste mode needs the exact shortcut and a history to pick from; with an empty
        // history the key passes through. Once paste mode is active, the key alone cycles,
        // whatever modifiers are also held.
        if (isPasteShortcut && History.Count > 0 && (IsPasteMode || e.KeyData == pasteShortcut))
        {
            RunOnUiThread(StartOrCyclePasteSelection);
            e.Handled = true;
            return;
        }

        // While paste mode is active, the copy key steps backward through history whatever
        // modifiers are held.
        if (isCopyShortcut && IsPasteMode)
        {
            RunOnUiThread(CyclePreviousPasteSelection);
            e.Handled = true;
            return;
        }

        // Only the exact copy shortcut starts copy mode. Ctrl+C is left unhandled so the target
        // application copies by itself, while a custom shortcut is swallowed.
        if (isCopyShortcut && e.KeyData == copyShortcut)
        {
            bool isNativeCopyShortcut = copyShortcut == (Keys.Control | Keys.C);
            RunOnUiThread(() => StartCopyMode(isNativeCopyShortcut));
            e.Handled = !isNativeCopyShortcut;
            return;
        }

        e.Handled = false;
    }

    /// <summary>
    /// Stopping the hide timer keeps the window from disappearing before the copy arrives.
    /// RecordClipboardChange restarts the timer after recording.
    /// </summary>
    private void StartCopyMode(bool isNativeCopyShortcut)
    {
        IsCopyMode = true;
        timerHideForm.Stop();

        // Ctrl+C is forwarded by the hook so active-window copies still reach
        // the focused application. Only inject a second copy for custom
        // shortcuts, which the target app may not understand.
        if (!isNativeCopyShortcut)
        {
            _globalKeyboardHook?.SendCopyMessage();
        }
    }

    /// <summary>
    /// History is checked again because this call was queued and may run later. The first press
    /// records the foreground window as the paste target and selects the newest item; later presses
    /// step forward.
    /// </summary>
    private void StartOrCyclePasteSelection()
    {
        if (History.Count == 0)
        {
            return;
        }

        if (!IsPasteMode)
        {
            IsPasteMode = true;
            timerHideForm.Stop();
            _globalKeyboardHook?.RememberForegroundWindow();
            History.SelectNewest();
        }
        else
        {
            History.CycleNext();
        }

        RefreshHistoryList();
        ShowFormElement(nearMouse: true);
    }

    private void CyclePreviousPasteSelection()
    {
        if (History.Count == 0)
        {
            return;
        }

        History.CyclePrevious();
        RefreshHistoryList();
        ShowFormElement(nearMouse: true);
    }

    /// <summary>
    /// A failed read that left the current item empty is retried on the next 250 ms tick. The
    /// counter goes 0, 1, 2, 3, 4, so the fifth attempt falls through after about 1.25 s. Outside
    /// paste mode the window is shown without focus unless previews on copy are suppressed. When it
    /// is not pinned, it hides again through the timer.
    /// </summary>
    private void RecordClipboardChange()
    {
        if (!History.TryAddFromClipboard() &&
            History.CurrentClipboardItem.IsEmpty &&
            _clipboardRetryCount < 4)
        {
            _clipboardRetryCount++;
            timerClipboardEvents.Start();
            return;
        }

        _clipboardRetryCount = 0;

        if (History.Count == 0)
        {
            return;
        }

        RefreshHistoryList();

        if (IsPasteMode)
        {
            return;
        }

        if (_settings.DoesSuppressClipboardPreviewOnCopy && !IsShowClipboardsEnabled)
        {
            return;
        }

        ShowFormElement();

        if (IsShowClipboardsEnabled)
        {
            return;
        }

        timerHideForm.Stop();
        timerHideForm.Start();
    }

    /// <summary>
    /// The modifiers are copied into a local before marshalling, so the queued call sees the value
    /// from the moment of release.
    /// </summary>
    private void GlobalKeyboardHook_ModifiersReleased(object? sender, KeyEventArgs e)
    {
        Keys remainingModifiers = e.Modifiers;
        RunOnUiThread(() => HandleModifiersReleased(remainingModifiers));
    }

    /// <summary>
    /// Paste mode ends when ShortcutKeys.HasAllModifiers reports that the modifiers still held no
    /// longer cover the paste shortcut. With Ctrl+V, releasing Ctrl completes the paste. Copy mode
    /// ends the same way.
    /// </summary>
    private void HandleModifiersReleased(Keys remainingModifiers)
    {
        if (IsCopyMode && !ShortcutKeys.HasAllModifiers(remainingModifiers, _settings.CopyShortcut))
        {
            IsCopyMode = false;
        }

        if (IsPasteMode && !ShortcutKeys.HasAllModifiers(remainingModifiers, _settings.PasteShortcut))
        {
            IsPasteMode = false;
            CompletePasteSelection();
        }
    }

    /// <summary>
    /// The window is hidden before the paste so it does not cover the target. With nothing to
    /// paste, only the hide timer starts.
    /// </summary>
    private void CompletePasteSelection()
    {
        if (!IsShowClipboardsEnabled)
        {
            HideClipboardWindow();
        }

        if (!History.CanPaste)
        {
            timerHideForm.Start();
            return;
        }

        try
        {
            // Clipboard writes made by this class are ignored so they are not stored as new
            // copies. If the write throws, ignoring ends at once instead of waiting for the timer,
            // and no paste keystroke is sent, since it would paste the old clipboard content.
            _clipboardManager?.IgnoreChanges(true);
            timerClipboardEvents.Stop();
            History.UpdateClipboard();
            ScheduleStopIgnoringClipboardChanges();
        }
        catch
        {
            _clipboardManager?.IgnoreChanges(false);
            return;
        }

        // The keystroke follows the clipboard write and goes to the window recorded when paste
        // mode began.
        _globalKeyboardHook?.SendPasteMessage();
        if (!IsShowClipboardsEnabled)
        {
            HideClipboardWindow();
            timerHideForm.Start();
        }
    }

    /// <summary>
    /// A one-shot 400 ms timer that disposes itself. Each write gets its own timer, and the first
    /// timer to fire turns ignoring off for every write.
    /// </summary>
    private void ScheduleStopIgnoringClipboardChanges()
    {
        var clearIgnoreTimer = new Timer { Interval = 400 };
        clearIgnoreTimer.Tick += (s, _) =>
        {
            clearIgnoreTimer.Stop();
            clearIgnoreTimer.Dispose();
            _clipboardManager?.IgnoreChanges(false);
        };
        clearIgnoreTimer.Start();
    }

    /// <summary>
    /// The timer stops before recording, so each burst is recorded once. RecordClipboardChange
    /// restarts it when it needs a retry.
    /// </summary>
    private void timerClipboardEvents_Tick(object? sender, EventArgs e)
    {
        timerClipboardEvents.Stop();
        RecordClipboardChange();
    }

    /// <summary>
    /// After the first 3000 ms tick, the timer ticks every 1500 ms. During paste mode or
    /// pinned-open mode it keeps running and tries again on the next tick.
    /// </summary>
    private void timerHideForm_Tick(object? sender, EventArgs e)
    {
        timerHideForm.Interval = 1500;
        if (IsPasteMode || IsShowClipboardsEnabled)
        {
            return;
        }

        HideClipboardWindow();
        timerHideForm.Stop();
    }

    private void labelFooterHint_Click(object? sender, EventArgs e)
    {

    }

    /// <summary>
    /// components owns the two designer timers. The other resources are released in OnFormClosing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: the channel bar docked at the top, the footer at the bottom and the list
    /// filling the rest. The list is added first so it docks last and takes the space left between
    /// the two. The footer texts and the icon set here are replaced at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(FormHiddenClipboard));
        this.panelChannels = new Panel();
        this.flowChannelTabs = new FlowLayoutPanel();
        this.buttonAddChannel = new Button();
        this.buttonDeleteChannel = new Button();
        this.panelList = new Panel();
        this.panelFooter = new Panel();
        this.labelFooterHint = new Label();
        this.labelFooterKeys = new Label();
        this.timerClipboardEvents = new Timer(this.components);
        this.timerHideForm = new Timer(this.components);
        this.panelChannels.SuspendLayout();
        this.panelFooter.SuspendLayout();
        this.SuspendLayout();
        //
        // panelChannels
        //
        this.panelChannels.BackColor = Color.FromArgb(244, 247, 251);
        this.panelChannels.Controls.Add(this.flowChannelTabs);
        this.panelChannels.Controls.Add(this.buttonDeleteChannel);
        this.panelChannels.Controls.Add(this.buttonAddChannel);
        this.panelChannels.Dock = DockStyle.Top;
        this.panelChannels.Location = new Point(0, 0);
        this.panelChannels.Name = "panelChannels";
        this.panelChannels.Padding = new Padding(8, 6, 8, 6);
        this.panelChannels.Size = new Size(420, 76);
        this.panelChannels.TabIndex = 2;
        //
        // flowChannelTabs
        //
        this.flowChannelTabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.flowChannelTabs.Location = new Point(8, 6);
        this.flowChannelTabs.Name = "flowChannelTabs";
        this.flowChannelTabs.Size = new Size(404, 32);
        this.flowChannelTabs.TabIndex = 0;
        this.flowChannelTabs.WrapContents = false;
        this.flowChannelTabs.AutoScroll = true;
        //
        // buttonAddChannel
        //
        this.buttonAddChannel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.buttonAddChannel.Location = new Point(8, 42);
        this.buttonAddChannel.Name = "buttonAddChannel";
        this.buttonAddChannel.Size = new Size(110, 28);
        this.buttonAddChannel.TabIndex = 1;
        this.buttonAddChannel.Text = "Add Channel";
        this.buttonAddChannel.UseVisualStyleBackColor = true;
        //
        // buttonDeleteChannel
        //
        this.buttonDeleteChannel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.buttonDeleteChannel.Location = new Point(124, 42);
        this.buttonDeleteChannel.Name = "buttonDeleteChannel";
        this.buttonDeleteChannel.Size = new Size(120, 28);
        this.buttonDeleteChannel.TabIndex = 2;
        this.buttonDeleteChannel.Text = "Delete Channel";
        this.buttonDeleteChannel.UseVisualStyleBackColor = true;
        //
        // panelList
        //
        this.panelList.AutoScroll = true;
        this.panelList.BackColor = Color.White;
        this.panelList.Dock = DockStyle.Fill;
        this.panelList.Location = new Point(0, 76);
        this.panelList.Name = "panelList";
        this.panelList.Size = new Size(420, 285);
        this.panelList.TabIndex = 0;
        //
        // panelFooter
        //
        this.panelFooter.BackColor = Color.FromArgb(244, 247, 251);
        this.panelFooter.Controls.Add(this.labelFooterHint);
        this.panelFooter.Controls.Add(this.labelFooterKeys);
        this.panelFooter.Dock = DockStyle.Bottom;
        this.panelFooter.Location = new Point(0, 361);
        this.panelFooter.Name = "panelFooter";
        this.panelFooter.Padding = new Padding(14, 0, 14, 0);
        this.panelFooter.Size = new Size(420, 82);
        this.panelFooter.TabIndex = 1;
        //
        // labelFooterHint
        //
        this.labelFooterHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.labelFooterHint.Font = new Font("Segoe UI", 8.5f);
        this.labelFooterHint.ForeColor = Color.FromArgb(110, 120, 135);
        this.labelFooterHint.Location = new Point(14, 43);
        this.labelFooterHint.Name = "labelFooterHint";
        this.labelFooterHint.Size = new Size(389, 20);
        this.labelFooterHint.TabIndex = 1;
        this.labelFooterHint.Text = "Hold Ctrl while pressing 'v' or 'c' to cycle through history.";
        this.labelFooterHint.TextAlign = ContentAlignment.MiddleLeft;
        this.labelFooterHint.Click += labelFooterHint_Click;
        //
        // labelFooterKeys
        //
        this.labelFooterKeys.AutoSize = true;
        this.labelFooterKeys.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        this.labelFooterKeys.ForeColor = Color.FromArgb(50, 60, 75);
        this.labelFooterKeys.Location = new Point(14, 13);
        this.labelFooterKeys.Name = "labelFooterKeys";
        this.labelFooterKeys.Size = new Size(132, 20);
        this.labelFooterKeys.TabIndex = 0;
        this.labelFooterKeys.Text = "Ctrl + V  |  Ctrl + C";
        //
        // timerClipboardEvents
        //
        this.timerClipboardEvents.Tick += timerClipboardEvents_Tick;
        //
        // timerHideForm
        //
        this.timerHideForm.Interval = 400;
        this.timerHideForm.Tick += timerHideForm_Tick;
        //
        // FormHiddenClipboard
        //
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.White;
        this.CausesValidation = false;
        this.ClientSize = new Size(420, 443);
        this.Controls.Add(this.panelList);
        this.Controls.Add(this.panelFooter);
        this.Controls.Add(this.panelChannels);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.Icon = (Icon)resources.GetObject("$this.Icon");
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FormHiddenClipboard";
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.Manual;
        this.Text = "PeldaTec";
        this.Load += FormHiddenClipboard_Load;
        this.panelChannels.ResumeLayout(false);
        this.panelFooter.ResumeLayout(false);
        this.panelFooter.PerformLayout();
        this.ResumeLayout(false);
    }
}
