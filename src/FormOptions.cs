/*
 * Edits a settings object in place: Bind copies its values into the controls, and Save validates
 * every shortcut, writes the values back, saves the file, calls the settings callback and closes.
 * Each shortcut lives as a Keys value in its text box's Tag, with Text only showing it. The
 * capture callback is told when focus enters and leaves the shortcut boxes; SetShortcutCapture
 * reports only real changes, and closing the window ends any capture.
 */
namespace PeldaTec;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The settings that only Options can change. Nothing is written until Save passes validation.
/// </summary>
public class FormOptions : Form
{
    /// <summary>
    /// Stays a default object until Bind supplies the caller's instance, which Save then changes in
    /// place.
    /// </summary>
    private AppSettings _settings = new AppSettings();
    private Action? _settingsChanged;
    private Action<bool>? _shortcutCaptureChanged;
    /// <summary>
    /// Last state reported to the capture callback, so repeated Enter or Leave events report only
    /// once.
    /// </summary>
    private bool _isCapturingShortcut;

    private TableLayoutPanel tableLayoutOptions;
    private Label labelMaximumHistory;
    private NumericUpDown numericMaximumHistory;
    private Label labelDeleteOlderThanDays;
    private NumericUpDown numericDeleteOlderThanDays;
    private CheckBox checkBoxDeleteHistoryOnClose;
    private CheckBox checkBoxSuppressPreview;
    private Label labelPasteShortcut;
    private TextBox textBoxPasteShortcut;
    private Label labelCopyShortcut;
    private TextBox textBoxCopyShortcut;
    private Label labelOptionsShortcut;
    private TextBox textBoxOptionsShortcut;
    private Label labelShowClipboardsShortcut;
    private TextBox textBoxShowClipboardsShortcut;
    private Label labelEnableDisableShortcut;
    private TextBox textBoxEnableDisableShortcut;
    private Label labelChannelListShortcut;
    private TextBox textBoxChannelListShortcut;
    private CheckBox checkBoxChannelNumberSwitch;
    private TextBox textBoxChannelNumberModifiers;
    private Label labelValidationError;
    private FlowLayoutPanel flowButtons;
    private Button buttonSave;
    private Button buttonCancel;

    public FormOptions()
    {
        InitializeComponent();
        foreach (TextBox textBox in ShortcutBoxes)
        {
            textBox.KeyDown += ShortcutBox_KeyDown;
            textBox.Enter += ShortcutBox_Enter;
            textBox.Leave += ShortcutBox_Leave;
        }
    }

    private IEnumerable<TextBox> ShortcutBoxes => new[]
    {
        textBoxPasteShortcut, textBoxCopyShortcut, textBoxOptionsShortcut, textBoxShowClipboardsShortcut,
        textBoxEnableDisableShortcut, textBoxChannelListShortcut, textBoxChannelNumberModifiers
    };

    public void Bind(AppSettings settings, Action settingsChanged, Action<bool> shortcutCaptureChanged)
    {
        _settings = settings;
        _settingsChanged = settingsChanged;
        _shortcutCaptureChanged = shortcutCaptureChanged;

        // NumericUpDown rejects values outside its range, so stored values are clamped: a
        // MaximumHistoryCount of 0 shows as 1 and 5000 as 1000, with the 1–1000 range set in
        // InitializeComponent.
        numericMaximumHistory.Value = Math.Max(numericMaximumHistory.Minimum, Math.Min(numericMaximumHistory.Maximum, settings.MaximumHistoryCount));
        // Days clamp to 0–3650; a negative stored value shows as 0.
        numericDeleteOlderThanDays.Value = Math.Max(0, Math.Min(numericDeleteOlderThanDays.Maximum, settings.DeleteHistoryOlderThanDays));
        checkBoxDeleteHistoryOnClose.Checked = settings.IsDeleteHistoryOnCloseEnabled;
        checkBoxSuppressPreview.Checked = settings.DoesSuppressClipboardPreviewOnCopy;
        SetShortcut(textBoxPasteShortcut, settings.PasteShortcut);
        SetShortcut(textBoxCopyShortcut, settings.CopyShortcut);
        SetShortcut(textBoxOptionsShortcut, settings.OptionsShortcut);
        SetShortcut(textBoxShowClipboardsShortcut, settings.ShowClipboardsShortcut);
        SetShortcut(textBoxEnableDisableShortcut, settings.EnableDisableShortcut);
        SetShortcut(textBoxChannelListShortcut, settings.ChannelListShortcut);
        checkBoxChannelNumberSwitch.Checked = settings.IsChannelNumberSwitchEnabled;
        SetShortcut(textBoxChannelNumberModifiers, settings.ChannelNumberSwitchModifiers);
    }

    private void SetShortcut(TextBox textBox, Keys shortcut)
    {
        // Tag holds the value that Save reads; Text is only what the user sees, written
        // differently for the channel-number modifiers box.
        textBox.Tag = shortcut;
        textBox.Text = textBox == textBoxChannelNumberModifiers
            ? ShortcutKeys.ToChannelNumberSwitchDisplayText(shortcut)
            : ShortcutKeys.ToDisplayText(shortcut);
    }

    /// <summary>
    /// Keys.None when Tag holds no Keys, as before SetShortcut has run on that box.
    /// </summary>
    private static Keys GetShortcut(TextBox textBox) => textBox.Tag is Keys shortcut ? shortcut : Keys.None;

    private void ShortcutBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Every key goes to the capture; Tab still moves on so the window stays usable.
        if (e.KeyCode == Keys.Tab && e.Modifiers == Keys.None)
        {
            return;
        }

        // From here every key but plain Tab is consumed. KeyData carries the modifiers with the
        // key, so Ctrl+Shift+V is stored whole, and Shift+Tab is captured as a shortcut rather
        // than moving the focus.
        e.Handled = true;
        // Suppressing the key press keeps the captured keys from being typed into the box as text.
        e.SuppressKeyPress = true;

        if (e.KeyCode == Keys.Back && e.Modifiers == Keys.None)
        {
            // Plain Backspace clears the shortcut to Keys.None; Backspace with a modifier is
            // captured like any other key.
            SetShortcut(textBox, Keys.None);
        }
        else if (textBox == textBoxChannelNumberModifiers)
        {
            // Only the modifiers are kept; the digit completes this shortcut.
            if (e.Modifiers != Keys.None)
            {
                // Ctrl+Alt+5 stores Ctrl|Alt; a key pressed with no modifier leaves the stored
                // value as it was.
                SetShortcut(textBox, e.Modifiers);
            }
        }
        else if (!ShortcutKeys.IsModifierKey(e.KeyCode))
        {
            // A lone modifier waits for the key that completes the combination.
            SetShortcut(textBox, e.KeyData);
        }
    }

    private void ShortcutBox_Enter(object? sender, EventArgs e)
    {
        SetShortcutCapture(true);
    }

    private void ShortcutBox_Leave(object? sender, EventArgs e)
    {
        SetShortcutCapture(false);
    }

    private void SetShortcutCapture(bool isCapturing)
    {
        if (_isCapturingShortcut == isCapturing)
        {
            return;
        }

        _isCapturingShortcut = isCapturing;
        _shortcutCaptureChanged?.Invoke(isCapturing);
    }

    private string? GetValidationError()
    {
        // Checked in this order and the first failure is reported; paste and copy are the only
        // shortcuts passed true for needing a modifier.
        var shortcuts = new (string Name, TextBox TextBox, bool IsModifierRequired)[]
        {
            ("Paste shortcut", textBoxPasteShortcut, true),
            ("Copy shortcut", textBoxCopyShortcut, true),
            ("Options shortcut", textBoxOptionsShortcut, false),
            ("Show Clipboards shortcut", textBoxShowClipboardsShortcut, false),
            ("Enable / Disable shortcut", textBoxEnableDisableShortcut, false),
            ("Channel list shortcut", textBoxChannelListShortcut, false)
        };

        foreach (var (name, textBox, isModifierRequired) in shortcuts)
        {
            string? error = ShortcutKeys.GetValidationError(GetShortcut(textBox), isModifierRequired);
            if (error != null)
            {
                return $"{name} {error}";
            }
        }

        // The modifiers matter only while the channel-number switch is on.
        if (checkBoxChannelNumberSwitch.Checked)
        {
            string? error = ShortcutKeys.GetChannelNumberSwitchValidationError(GetShortcut(textBoxChannelNumberModifiers));
            if (error != null)
            {
                return $"Channel number switch {error}";
            }
        }

        return null;
    }

    private void buttonSave_Click(object? sender, EventArgs e)
    {
        string? error = GetValidationError();
        // Success clears any message left by an earlier failed attempt.
        labelValidationError.Text = error ?? string.Empty;
        if (error != null)
        {
            // Nothing is written and the window stays open while a message shows.
            return;
        }

        _settings.MaximumHistoryCount = (int)numericMaximumHistory.Value;
        _settings.DeleteHistoryOlderThanDays = (int)numericDeleteOlderThanDays.Value;
        _settings.IsDeleteHistoryOnCloseEnabled = checkBoxDeleteHistoryOnClose.Checked;
        _settings.DoesSuppressClipboardPreviewOnCopy = checkBoxSuppressPreview.Checked;
        _settings.PasteShortcut = GetShortcut(textBoxPasteShortcut);
        _settings.CopyShortcut = GetShortcut(textBoxCopyShortcut);
        _settings.OptionsShortcut = GetShortcut(textBoxOptionsShortcut);
        _settings.ShowClipboardsShortcut = GetShortcut(textBoxShowClipboardsShortcut);
        _settings.EnableDisableShortcut = GetShortcut(textBoxEnableDisableShortcut);
        _settings.ChannelListShortcut = GetShortcut(textBoxChannelListShortcut);
        _settings.IsChannelNumberSwitchEnabled = checkBoxChannelNumberSwitch.Checked;
        // Saved even while the channel-number switch is off, when GetValidationError did not check
        // these modifiers.
        _settings.ChannelNumberSwitchModifiers = ShortcutKeys.GetModifiers(GetShortcut(textBoxChannelNumberModifiers));
        // AppSettings.Save swallows write failures, so the window still closes and the new values
        // stay in memory.
        _settings.Save();

        // Capture ends before the program applies the new shortcuts, so its hook and hotkeys are
        // back when it registers them.
        SetShortcutCapture(false);
        _settingsChanged?.Invoke();
        Close();
    }

    private void buttonCancel_Click(object? sender, EventArgs e)
    {
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // A window closed while a shortcut box has the focus gets no Leave, so capture ends here.
        SetShortcutCapture(false);
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Twelve table rows, labels in the left column and editors in the right; ShortcutsEnabled is
    /// off on each shortcut box so the text box's own clipboard shortcuts do not act on the
    /// captured keys. The numeric ranges set here are the ones Bind clamps into.
    /// </summary>
    private void InitializeComponent()
    {
        this.tableLayoutOptions = new TableLayoutPanel();
        this.labelMaximumHistory = new Label();
        this.numericMaximumHistory = new NumericUpDown();
        this.labelDeleteOlderThanDays = new Label();
        this.numericDeleteOlderThanDays = new NumericUpDown();
        this.checkBoxDeleteHistoryOnClose = new CheckBox();
        this.checkBoxSuppressPreview = new CheckBox();
        this.labelPasteShortcut = new Label();
        this.textBoxPasteShortcut = new TextBox();
        this.labelCopyShortcut = new Label();
        this.textBoxCopyShortcut = new TextBox();
        this.labelOptionsShortcut = new Label();
        this.textBoxOptionsShortcut = new TextBox();
        this.labelShowClipboardsShortcut = new Label();
        this.textBoxShowClipboardsShortcut = new TextBox();
        this.labelEnableDisableShortcut = new Label();
        this.textBoxEnableDisableShortcut = new TextBox();
        this.labelChannelListShortcut = new Label();
        this.textBoxChannelListShortcut = new TextBox();
        this.checkBoxChannelNumberSwitch = new CheckBox();
        this.textBoxChannelNumberModifiers = new TextBox();
        this.labelValidationError = new Label();
        this.flowButtons = new FlowLayoutPanel();
        this.buttonSave = new Button();
        this.buttonCancel = new Button();
        ((System.ComponentModel.ISupportInitialize)this.numericMaximumHistory).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.numericDeleteOlderThanDays).BeginInit();
        this.tableLayoutOptions.SuspendLayout();
        this.flowButtons.SuspendLayout();
        this.SuspendLayout();
        //
        // tableLayoutOptions
        //
        this.tableLayoutOptions.ColumnCount = 2;
        this.tableLayoutOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        this.tableLayoutOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
        this.tableLayoutOptions.Controls.Add(this.labelMaximumHistory, 0, 0);
        this.tableLayoutOptions.Controls.Add(this.numericMaximumHistory, 1, 0);
        this.tableLayoutOptions.Controls.Add(this.labelDeleteOlderThanDays, 0, 1);
        this.tableLayoutOptions.Controls.Add(this.numericDeleteOlderThanDays, 1, 1);
        this.tableLayoutOptions.Controls.Add(this.checkBoxDeleteHistoryOnClose, 0, 2);
        this.tableLayoutOptions.Controls.Add(this.checkBoxSuppressPreview, 0, 3);
        this.tableLayoutOptions.Controls.Add(this.labelPasteShortcut, 0, 4);
        this.tableLayoutOptions.Controls.Add(this.textBoxPasteShortcut, 1, 4);
        this.tableLayoutOptions.Controls.Add(this.labelCopyShortcut, 0, 5);
        this.tableLayoutOptions.Controls.Add(this.textBoxCopyShortcut, 1, 5);
        this.tableLayoutOptions.Controls.Add(this.labelOptionsShortcut, 0, 6);
        this.tableLayoutOptions.Controls.Add(this.textBoxOptionsShortcut, 1, 6);
        this.tableLayoutOptions.Controls.Add(this.labelShowClipboardsShortcut, 0, 7);
        this.tableLayoutOptions.Controls.Add(this.textBoxShowClipboardsShortcut, 1, 7);
        this.tableLayoutOptions.Controls.Add(this.labelEnableDisableShortcut, 0, 8);
        this.tableLayoutOptions.Controls.Add(this.textBoxEnableDisableShortcut, 1, 8);
        this.tableLayoutOptions.Controls.Add(this.labelChannelListShortcut, 0, 9);
        this.tableLayoutOptions.Controls.Add(this.textBoxChannelListShortcut, 1, 9);
        this.tableLayoutOptions.Controls.Add(this.checkBoxChannelNumberSwitch, 0, 10);
        this.tableLayoutOptions.Controls.Add(this.textBoxChannelNumberModifiers, 1, 10);
        this.tableLayoutOptions.Controls.Add(this.labelValidationError, 0, 11);
        this.tableLayoutOptions.SetColumnSpan(this.checkBoxDeleteHistoryOnClose, 2);
        this.tableLayoutOptions.SetColumnSpan(this.checkBoxSuppressPreview, 2);
        this.tableLayoutOptions.SetColumnSpan(this.labelValidationError, 2);
        this.tableLayoutOptions.Dock = DockStyle.Fill;
        this.tableLayoutOptions.Name = "tableLayoutOptions";
        this.tableLayoutOptions.Padding = new Padding(12);
        this.tableLayoutOptions.RowCount = 12;
        //
        // labelMaximumHistory
        //
        this.labelMaximumHistory.Anchor = AnchorStyles.Left;
        this.labelMaximumHistory.AutoSize = true;
        this.labelMaximumHistory.Name = "labelMaximumHistory";
        this.labelMaximumHistory.Text = "Maximum history items";
        //
        // numericMaximumHistory
        //
        this.numericMaximumHistory.Maximum = 1000;
        this.numericMaximumHistory.Minimum = 1;
        this.numericMaximumHistory.Name = "numericMaximumHistory";
        this.numericMaximumHistory.Value = ClipboardHistory.VisibleItemLimit;
        //
        // labelDeleteOlderThanDays
        //
        this.labelDeleteOlderThanDays.Anchor = AnchorStyles.Left;
        this.labelDeleteOlderThanDays.AutoSize = true;
        this.labelDeleteOlderThanDays.Name = "labelDeleteOlderThanDays";
        this.labelDeleteOlderThanDays.Text = "Delete items older than days (0 = never)";
        //
        // numericDeleteOlderThanDays
        //
        this.numericDeleteOlderThanDays.Maximum = 3650;
        this.numericDeleteOlderThanDays.Name = "numericDeleteOlderThanDays";
        //
        // checkBoxDeleteHistoryOnClose
        //
        this.checkBoxDeleteHistoryOnClose.AutoSize = true;
        this.checkBoxDeleteHistoryOnClose.Name = "checkBoxDeleteHistoryOnClose";
        this.checkBoxDeleteHistoryOnClose.Text = "Delete history on close";
        //
        // checkBoxSuppressPreview
        //
        this.checkBoxSuppressPreview.AutoSize = true;
        this.checkBoxSuppressPreview.Name = "checkBoxSuppressPreview";
        this.checkBoxSuppressPreview.Text = "No preview on copy";
        //
        // labelPasteShortcut
        //
        this.labelPasteShortcut.Anchor = AnchorStyles.Left;
        this.labelPasteShortcut.AutoSize = true;
        this.labelPasteShortcut.Name = "labelPasteShortcut";
        this.labelPasteShortcut.Text = "Paste shortcut";
        //
        // textBoxPasteShortcut
        //
        this.textBoxPasteShortcut.Dock = DockStyle.Fill;
        this.textBoxPasteShortcut.Name = "textBoxPasteShortcut";
        this.textBoxPasteShortcut.ShortcutsEnabled = false;
        //
        // labelCopyShortcut
        //
        this.labelCopyShortcut.Anchor = AnchorStyles.Left;
        this.labelCopyShortcut.AutoSize = true;
        this.labelCopyShortcut.Name = "labelCopyShortcut";
        this.labelCopyShortcut.Text = "Copy shortcut";
        //
        // textBoxCopyShortcut
        //
        this.textBoxCopyShortcut.Dock = DockStyle.Fill;
        this.textBoxCopyShortcut.Name = "textBoxCopyShortcut";
        this.textBoxCopyShortcut.ShortcutsEnabled = false;
        //
        // labelOptionsShortcut
        //
        this.labelOptionsShortcut.Anchor = AnchorStyles.Left;
        this.labelOptionsShortcut.AutoSize = true;
        this.labelOptionsShortcut.Name = "labelOptionsShortcut";
        this.labelOptionsShortcut.Text = "Options";
        //
        // textBoxOptionsShortcut
        //
        this.textBoxOptionsShortcut.Dock = DockStyle.Fill;
        this.textBoxOptionsShortcut.Name = "textBoxOptionsShortcut";
        this.textBoxOptionsShortcut.ShortcutsEnabled = false;
        //
        // labelShowClipboardsShortcut
        //
        this.labelShowClipboardsShortcut.Anchor = AnchorStyles.Left;
        this.labelShowClipboardsShortcut.AutoSize = true;
        this.labelShowClipboardsShortcut.Name = "labelShowClipboardsShortcut";
        this.labelShowClipboardsShortcut.Text = "Show Clipboards";
        //
        // textBoxShowClipboardsShortcut
        //
        this.textBoxShowClipboardsShortcut.Dock = DockStyle.Fill;
        this.textBoxShowClipboardsShortcut.Name = "textBoxShowClipboardsShortcut";
        this.textBoxShowClipboardsShortcut.ShortcutsEnabled = false;
        //
        // labelEnableDisableShortcut
        //
        this.labelEnableDisableShortcut.Anchor = AnchorStyles.Left;
        this.labelEnableDisableShortcut.AutoSize = true;
        this.labelEnableDisableShortcut.Name = "labelEnableDisableShortcut";
        this.labelEnableDisableShortcut.Text = "Enable / Disable";
        //
        // textBoxEnableDisableShortcut
        //
        this.textBoxEnableDisableShortcut.Dock = DockStyle.Fill;
        this.textBoxEnableDisableShortcut.Name = "textBoxEnableDisableShortcut";
        this.textBoxEnableDisableShortcut.ShortcutsEnabled = false;
        //
        // labelChannelListShortcut
        //
        this.labelChannelListShortcut.Anchor = AnchorStyles.Left;
        this.labelChannelListShortcut.AutoSize = true;
        this.labelChannelListShortcut.Name = "labelChannelListShortcut";
        this.labelChannelListShortcut.Text = "Channel list";
        //
        // textBoxChannelListShortcut
        //
        this.textBoxChannelListShortcut.Dock = DockStyle.Fill;
        this.textBoxChannelListShortcut.Name = "textBoxChannelListShortcut";
        this.textBoxChannelListShortcut.ShortcutsEnabled = false;
        //
        // checkBoxChannelNumberSwitch
        //
        this.checkBoxChannelNumberSwitch.Anchor = AnchorStyles.Left;
        this.checkBoxChannelNumberSwitch.AutoSize = true;
        this.checkBoxChannelNumberSwitch.Name = "checkBoxChannelNumberSwitch";
        this.checkBoxChannelNumberSwitch.Text = "Channel number switch";
        //
        // textBoxChannelNumberModifiers
        //
        this.textBoxChannelNumberModifiers.Dock = DockStyle.Fill;
        this.textBoxChannelNumberModifiers.Name = "textBoxChannelNumberModifiers";
        this.textBoxChannelNumberModifiers.ShortcutsEnabled = false;
        //
        // labelValidationError
        //
        this.labelValidationError.Dock = DockStyle.Fill;
        this.labelValidationError.ForeColor = Color.FromArgb(190, 30, 45);
        this.labelValidationError.Name = "labelValidationError";
        //
        // flowButtons
        //
        this.flowButtons.Controls.Add(this.buttonCancel);
        this.flowButtons.Controls.Add(this.buttonSave);
        this.flowButtons.Dock = DockStyle.Bottom;
        this.flowButtons.FlowDirection = FlowDirection.RightToLeft;
        this.flowButtons.Name = "flowButtons";
        this.flowButtons.Padding = new Padding(8);
        this.flowButtons.Size = new Size(460, 48);
        //
        // buttonSave
        //
        this.buttonSave.Name = "buttonSave";
        this.buttonSave.Size = new Size(90, 28);
        this.buttonSave.Text = "Save";
        this.buttonSave.Click += buttonSave_Click;
        //
        // buttonCancel
        //
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new Size(90, 28);
        this.buttonCancel.Text = "Cancel";
        this.buttonCancel.Click += buttonCancel_Click;
        //
        // FormOptions
        //
        this.AcceptButton = this.buttonSave;
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.CancelButton = this.buttonCancel;
        this.ClientSize = new Size(460, 400);
        this.Controls.Add(this.tableLayoutOptions);
        this.Controls.Add(this.flowButtons);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FormOptions";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "PeldaTec Options";
        ((System.ComponentModel.ISupportInitialize)this.numericMaximumHistory).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.numericDeleteOlderThanDays).EndInit();
        this.tableLayoutOptions.ResumeLayout(false);
        this.tableLayoutOptions.PerformLayout();
        this.flowButtons.ResumeLayout(false);
        this.ResumeLayout(false);
    }
}
