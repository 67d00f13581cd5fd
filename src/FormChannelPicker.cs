/*
 * Lists channel numbers in a top-most tool window, reports the one picked through the callback and
 * then closes; Escape closes without reporting. Rows in the list box line up by position with
 * _channelIndexes, which PickChannel relies on.
 */
namespace PeldaTec;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A small window that lists the channels with the active one marked; picking one switches to it.
/// </summary>
public class FormChannelPicker : Form
{
    private readonly List<int> _channelIndexes;
    private readonly Action<int> _channelSelected;

    private ListBox listBoxChannels;
    private Label labelHint;

    public FormChannelPicker(IReadOnlyList<int> channelIndexes, int activeIndex, Action<int> channelSelected)
    {
        InitializeComponent();
        // A copy, so the list shown stays the one the picker was opened with.
        _channelIndexes = new List<int>(channelIndexes);
        _channelSelected = channelSelected;

        foreach (int index in _channelIndexes)
        {
            listBoxChannels.Items.Add(index == activeIndex ? $"Channel {index}  (active)" : $"Channel {index}");
        }

        // When the active channel is not listed, IndexOf gives -1 and the first row is selected.
        listBoxChannels.SelectedIndex = Math.Max(0, _channelIndexes.IndexOf(activeIndex));
    }

    public void PickChannel(int listIndex)
    {
        // Covers ListBox.NoMatches (-1) from a click below the last row and an Enter with nothing
        // selected.
        if (listIndex < 0 || listIndex >= _channelIndexes.Count)
        {
            return;
        }

        _channelSelected(_channelIndexes[listIndex]);
        Close();
    }

    private void listBoxChannels_MouseClick(object? sender, MouseEventArgs e)
    {
        PickChannel(listBoxChannels.IndexFromPoint(e.Location));
    }

    private void FormChannelPicker_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            // KeyPreview is set, so the form sees these keys first; Handled keeps the list box
            // from also acting on them.
            e.Handled = true;
            Close();
        }
        else if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            PickChannel(listBoxChannels.SelectedIndex);
        }
    }

    private void InitializeComponent()
    {
        this.listBoxChannels = new ListBox();
        this.labelHint = new Label();
        this.SuspendLayout();
        //
        // listBoxChannels
        //
        this.listBoxChannels.BorderStyle = BorderStyle.None;
        this.listBoxChannels.Dock = DockStyle.Fill;
        this.listBoxChannels.Font = new Font("Segoe UI", 10f);
        this.listBoxChannels.IntegralHeight = false;
        this.listBoxChannels.ItemHeight = 24;
        this.listBoxChannels.Name = "listBoxChannels";
        this.listBoxChannels.TabIndex = 0;
        this.listBoxChannels.MouseClick += listBoxChannels_MouseClick;
        //
        // labelHint
        //
        this.labelHint.Dock = DockStyle.Bottom;
        this.labelHint.Font = new Font("Segoe UI", 8.5f);
        this.labelHint.ForeColor = Color.FromArgb(110, 120, 135);
        this.labelHint.Name = "labelHint";
        this.labelHint.Size = new Size(220, 24);
        this.labelHint.Text = "Enter or click to switch, Esc to close.";
        this.labelHint.TextAlign = ContentAlignment.MiddleCenter;
        //
        // FormChannelPicker
        //
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.White;
        this.ClientSize = new Size(220, 280);
        this.Controls.Add(this.listBoxChannels);
        this.Controls.Add(this.labelHint);
        this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        this.KeyPreview = true;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FormChannelPicker";
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "Channels";
        this.TopMost = true;
        this.KeyDown += FormChannelPicker_KeyDown;
        this.ResumeLayout(false);
    }
}
