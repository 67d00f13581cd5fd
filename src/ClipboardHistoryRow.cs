/*
 * Shows one history entry and turns raw mouse input into three events: a left click selects, a
 * right click asks for the context menu, and a left press that moves past the system drag distance
 * asks for a drag. Bind fills the labels, thumbnail and current-item styling from an item. The
 * press rectangle in _dragStartBounds carries state from MouseDown through MouseMove to MouseUp.
 */
namespace PeldaTec;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// One row of the history list: the item's thumbnail, title, subtitle and time, with the current
/// item marked.
/// </summary>
public class ClipboardHistoryRow : UserControl
{
    private static readonly Color CurrentBackColor = Color.FromArgb(220, 232, 248);
    private readonly Font _regularTitleFont;
    private readonly Font _currentTitleFont;
    /// <summary>
    /// Screen rectangle around the last left press; Rectangle.Empty means no drag is pending,
    /// either because none began or because DragRequested already fired.
    /// </summary>
    private Rectangle _dragStartBounds = Rectangle.Empty;

    private PictureBox pictureBoxPreview;
    private Label labelTitle;
    private Label labelSubtitle;
    private Label labelTime;

    public event EventHandler? ItemSelected;

    public event EventHandler? ContextMenuRequested;

    public event EventHandler? DragRequested;

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ClipboardItem? Item { get; private set; }

    public ClipboardHistoryRow()
    {
        InitializeComponent();
        _regularTitleFont = labelTitle.Font;
        // Built from the designer font so the current row differs only in weight; Bind swaps
        // between the two fonts rather than creating new ones.
        _currentTitleFont = new Font(_regularTitleFont, FontStyle.Bold);

        // The labels and the thumbnail cover most of the row, so they report the row's mouse
        // events as well.
        foreach (Control control in new Control[] { this, pictureBoxPreview, labelTitle, labelSubtitle, labelTime })
        {
            control.MouseDown += Row_MouseDown;
            control.MouseMove += Row_MouseMove;
            control.MouseUp += Row_MouseUp;
        }
    }

    public void Bind(ClipboardItem item, bool isCurrent)
    {
        Item = item;
        pictureBoxPreview.Image = item.PreviewImage;
        pictureBoxPreview.Visible = item.PreviewImage != null;
        labelTitle.Text = item.DisplayTitle;
        labelSubtitle.Text = item.DisplaySubtitle;
        labelTime.Text = item.DisplayTime;
        BackColor = isCurrent ? CurrentBackColor : Color.White;
        labelTitle.Font = isCurrent ? _currentTitleFont : _regularTitleFont;
    }

    private void Row_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // A drag starts once the mouse leaves the system drag rectangle around the press.
        Size dragSize = SystemInformation.DragSize;
        // Screen coordinates, so a press on any child label gives the same rectangle as one on the
        // row itself; with a 4×4 drag size and a press at (100, 200), the rectangle covers (98,
        // 198) to (102, 202).
        Point pressed = Control.MousePosition;
        _dragStartBounds = new Rectangle(
            new Point(pressed.X - (dragSize.Width / 2), pressed.Y - (dragSize.Height / 2)),
            dragSize);
    }

    private void Row_MouseMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _dragStartBounds.IsEmpty ||
            _dragStartBounds.Contains(Control.MousePosition))
        {
            return;
        }

        // Cleared before the event so the drag is requested only once per press.
        _dragStartBounds = Rectangle.Empty;
        DragRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Row_MouseUp(object? sender, MouseEventArgs e)
    {
        // Empty here means DragRequested already fired for this press, or no left press began, so
        // a left release then does not also select.
        bool wasDragging = _dragStartBounds.IsEmpty;
        _dragStartBounds = Rectangle.Empty;

        if (e.Button == MouseButtons.Right)
        {
            ContextMenuRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Button == MouseButtons.Left && !wasDragging)
        {
            ItemSelected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void InitializeComponent()
    {
        this.pictureBoxPreview = new PictureBox();
        this.labelTitle = new Label();
        this.labelSubtitle = new Label();
        this.labelTime = new Label();
        ((ISupportInitialize)this.pictureBoxPreview).BeginInit();
        this.SuspendLayout();
        //
        // pictureBoxPreview
        //
        this.pictureBoxPreview.Location = new Point(8, 6);
        this.pictureBoxPreview.Name = "pictureBoxPreview";
        this.pictureBoxPreview.Size = new Size(48, 48);
        this.pictureBoxPreview.SizeMode = PictureBoxSizeMode.CenterImage;
        this.pictureBoxPreview.TabStop = false;
        //
        // labelTitle
        //
        this.labelTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.labelTitle.AutoEllipsis = true;
        this.labelTitle.Font = new Font("Segoe UI", 9.5f);
        this.labelTitle.ForeColor = Color.FromArgb(30, 35, 45);
        this.labelTitle.Location = new Point(64, 8);
        this.labelTitle.Name = "labelTitle";
        this.labelTitle.Size = new Size(268, 22);
        //
        // labelSubtitle
        //
        this.labelSubtitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.labelSubtitle.AutoEllipsis = true;
        this.labelSubtitle.Font = new Font("Segoe UI", 8.5f);
        this.labelSubtitle.ForeColor = Color.FromArgb(110, 120, 135);
        this.labelSubtitle.Location = new Point(64, 32);
        this.labelSubtitle.Name = "labelSubtitle";
        this.labelSubtitle.Size = new Size(268, 20);
        //
        // labelTime
        //
        this.labelTime.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.labelTime.Font = new Font("Segoe UI", 8.5f);
        this.labelTime.ForeColor = Color.FromArgb(110, 120, 135);
        this.labelTime.Location = new Point(332, 8);
        this.labelTime.Name = "labelTime";
        this.labelTime.Size = new Size(72, 20);
        this.labelTime.TextAlign = ContentAlignment.TopRight;
        //
        // ClipboardHistoryRow
        //
        this.BackColor = Color.White;
        this.Controls.Add(this.pictureBoxPreview);
        this.Controls.Add(this.labelTitle);
        this.Controls.Add(this.labelSubtitle);
        this.Controls.Add(this.labelTime);
        this.Cursor = Cursors.Hand;
        this.Name = "ClipboardHistoryRow";
        this.Size = new Size(412, 60);
        ((ISupportInitialize)this.pictureBoxPreview).EndInit();
        this.ResumeLayout(false);
    }
}
