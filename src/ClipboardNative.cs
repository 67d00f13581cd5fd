/*
 * Declares the Win32 clipboard, global-memory and GDI entry points and the standard clipboard
 * format numbers, and sorts format numbers into those to pass over and those that are GDI handles
 * rather than HGLOBAL bytes. Each import sets SetLastError, so a failed call's cause can be read
 * with Marshal.GetLastWin32Error right after it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PeldaTec;

/// <summary>
/// The Win32 clipboard, memory and GDI calls that ClipboardItem uses to read and write every
/// clipboard format.
/// </summary>
public static class ClipboardNative
{
    public const uint CF_TEXT = 1;
    public const uint CF_BITMAP = 2;
    public const uint CF_METAFILEPICT = 3;
    public const uint CF_SYLK = 4;
    public const uint CF_DIF = 5;
    public const uint CF_TIFF = 6;
    public const uint CF_OEMTEXT = 7;
    public const uint CF_DIB = 8;
    public const uint CF_PALETTE = 9;
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_ENHMETAFILE = 14;
    public const uint CF_HDROP = 15;
    public const uint CF_DIBV5 = 17;

    /// <summary>
    /// Used only by the two classifiers below; for example 0x0250 falls in the private range and is
    /// skipped, while 0x0300 is a GDI object format.
    /// </summary>
    private const uint CF_OWNERDISPLAY = 0x0080;
    private const uint CF_DSPTEXT = 0x0081;
    private const uint CF_DSPBITMAP = 0x0082;
    private const uint CF_DSPMETAFILEPICT = 0x0083;
    private const uint CF_DSPENHMETAFILE = 0x008E;
    private const uint CF_PRIVATEFIRST = 0x0200;
    private const uint CF_PRIVATELAST = 0x02FF;
    private const uint CF_GDIOBJFIRST = 0x0300;
    private const uint CF_GDIOBJLAST = 0x03FF;

    /// <summary>
    /// Arguments for CopyImage: copying a CF_BITMAP handle as a DIB section gives a new bitmap
    /// owned by the caller.
    /// </summary>
    public const uint IMAGE_BITMAP = 0;
    public const uint LR_CREATEDIBSECTION = 0x00002000;

    /// <summary>
    /// Owner-display and display-only formats are renderings for the clipboard viewer, and
    /// private formats hold handles that mean something only to the program that set them.
    /// </summary>
    public static bool IsSkippableFormat(uint format) =>
        format is CF_OWNERDISPLAY or CF_DSPTEXT or CF_DSPBITMAP or CF_DSPMETAFILEPICT or CF_DSPENHMETAFILE ||
        format is >= CF_PRIVATEFIRST and <= CF_PRIVATELAST;

    /// <summary>
    /// Bitmaps, palettes, enhanced metafiles and the CF_GDIOBJ range are GDI objects, not HGLOBAL
    /// memory that can be copied as bytes.
    /// </summary>
    public static bool IsGdiHandleFormat(uint format) =>
        format is CF_BITMAP or CF_PALETTE or CF_ENHMETAFILE ||
        format is >= CF_GDIOBJFIRST and <= CF_GDIOBJLAST;

    /// <summary>
    /// Enumerating, reading, emptying and setting the clipboard all need it open, and
    /// CloseClipboard must follow; opening fails while another window holds it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Pass 0 for the first format and the previous result for the next one; a result of 0 marks
    /// the end or an error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetClipboardData(uint uFormat);

    /// <summary>
    /// After success the system owns hMem, so it must not be freed; after failure the caller still
    /// owns it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    /// <summary>
    /// Returns the number of characters copied, or 0 for predefined formats, which have no
    /// registered name.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int GetClipboardFormatName(uint format, StringBuilder lpszFormatName, int cchMaxCount);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string lpszFormat);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr CopyImage(IntPtr h, uint type, int cx, int cy, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(IntPtr hMem);

    /// <summary>
    /// Can report more bytes than were asked of GlobalAlloc, since the block may be rounded up.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern UIntPtr GlobalSize(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// Called with a null buffer it returns the size needed, so the bytes are read in two calls.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern uint GetEnhMetaFileBits(IntPtr hEmf, uint nSize, byte[]? lpData);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern IntPtr SetEnhMetaFileBits(uint nSize, byte[] pb);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool DeleteEnhMetaFile(IntPtr hemf);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool DeleteObject(IntPtr hObject);
}
