/*
 * Captures the current Windows clipboard into an in-memory snapshot and can put that snapshot
 * back. FromClipboard opens the clipboard, copies each usable format into a ClipboardFormatPayload
 * list, closes it, then derives DataText and DataImage from those payloads. The display properties
 * (title, subtitle, preview text) read those derived fields plus the raw payloads. For storage,
 * PreparePreviewStorage swaps the full image for a thumbnail, and RestoreImageFromStoredFormats or
 * AdoptLegacyPreview rebuild the preview later. ApplyToClipboard writes the payloads back as
 * native handles, while CreateDataObject builds a WinForms DataObject from files, image and text
 * instead.
 */
using System.Runtime.InteropServices;

namespace PeldaTec;

public class ClipboardItem : IDisposable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CapturedAt { get; set; } = DateTime.Now;
    public List<ClipboardFormatPayload> Formats { get; } = new();
    /// <summary>
    /// After capture this holds the Unicode or ANSI text, or the file-list preview when files were
    /// copied without text, so HasText is also true for such file drops.
    /// </summary>
    public string DataText { get; set; } = string.Empty;
    /// <summary>
    /// Full-size decoded image; PreparePreviewStorage disposes it and keeps only a thumbnail in
    /// PreviewImage.
    /// </summary>
    public Image? DataImage { get; set; }
    public Image? PreviewImage { get; set; }
    /// <summary>
    /// ReplacePreviewImage keeps this flag in step with PreviewImage, which lets IsEmpty and
    /// HasImage stay true after the image object itself is gone.
    /// </summary>
    public bool HasPreviewImage { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public long? ContentSizeBytes { get; set; }

    /// <summary>
    /// An item whose only content is a preview image still counts as non-empty.
    /// </summary>
    public bool IsEmpty => Formats.Count == 0 && !HasPreviewImage;
    public bool HasImage
    {
        get
        {
            // Any live image or preview settles the answer; otherwise a stored DIB or DIBV5
            // payload still counts as an image that ExtractImage can decode on demand.
            if (DataImage == null && !HasPreviewImage)
            {
                return Formats.Any(f => f.FormatId == ClipboardNative.CF_DIB || f.FormatId == ClipboardNative.CF_DIBV5);
            }

            return true;
        }
    }
    public bool HasText => !string.IsNullOrEmpty(DataText);
    public bool HasFileDrop => Formats.Any(f => f.FormatId == ClipboardNative.CF_HDROP);

    /// <summary>
    /// Checks text first, then files, then image, then falls back to a count of raw formats, for
    /// example "[3 clipboard format(s)]".
    /// </summary>
    public string PreviewText
    {
        get
        {
            if (HasText)
            {
                return DataText;
            }

            if (HasFileDrop)
            {
                return BuildFileDropPreview();
            }

            if (HasImage)
            {
                return "[Image]";
            }

            if (Formats.Count == 0)
            {
                return string.Empty;
            }

            return $"[{Formats.Count} clipboard format(s)]";
        }
    }

    /// <summary>
    /// Files win over text here because DataText for a file drop is only the generated file list;
    /// an image with no text shows the fixed word "Image".
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (HasFileDrop)
            {
                return BuildFileDropTitle();
            }

            if (HasImage && !HasText)
            {
                return "Image";
            }

            if (HasText)
            {
                return NormalizeDisplayText(DataText);
            }

            return PreviewText;
        }
    }

    public string DisplaySubtitle
    {
        get
        {
            // For example a 1920 × 1080 DIB whose size was estimated at 8,294,400 bytes gives
            // "1920 × 1080 · 7.9 MB"; file drops show only the summed size.
            if (HasImage && !HasText && ImageWidth.HasValue && ImageHeight.HasValue)
            {
                var sizeText = ContentSizeBytes.HasValue ? $" · {FormatByteSize(ContentSizeBytes.Value)}" : string.Empty;
                return $"{ImageWidth} × {ImageHeight}{sizeText}";
            }

            if (HasFileDrop && ContentSizeBytes.HasValue)
            {
                return FormatByteSize(ContentSizeBytes.Value);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Twelve-hour clock with the culture's AM/PM designator, such as "3:07 PM"; no date is shown.
    /// </summary>
    public string DisplayTime => CapturedAt.ToString("h:mm tt");

    /// <summary>
    /// Compares payloads position by position, so the same formats in a different order do not
    /// match, and an item with no formats never matches anything.
    /// </summary>
    public bool HasSameContent(ClipboardItem? other)
    {
        if (other == null)
        {
            return false;
        }

        if (Formats.Count == 0 || Formats.Count != other.Formats.Count)
        {
            return false;
        }

        for (var i = 0; i < Formats.Count; i++)
        {
            if (!Formats[i].Matches(other.Formats[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any exception after the item is created is swallowed and the item is returned as far as it
    /// was built, so a failed capture yields an empty or partial item instead of throwing.
    /// </summary>
    public static ClipboardItem FromClipboard()
    {
        var item = new ClipboardItem();

        try
        {
            // When another process holds the clipboard the open fails and an empty item (IsEmpty
            // true) is returned.
            if (!ClipboardNative.OpenClipboard(IntPtr.Zero))
            {
                return item;
            }

            try
            {
                var availableFormats = EnumerateAvailableFormats();
                var hasSpreadsheetCellData = HasSpreadsheetCellData(availableFormats);
                var hasDib = availableFormats.Any(entry => entry.Format == ClipboardNative.CF_DIB);
                var providesImageFormats = false;

                foreach (var (format, formatName) in availableFormats)
                {
                    // When spreadsheet cell data is present, picture renderings of the cells are
                    // skipped so only the cell data formats are stored.
                    if (hasSpreadsheetCellData && IsPictureFormat(format, formatName))
                    {
                        continue;
                    }

                    // When both DIB and DIBV5 are listed only the DIB is kept, so ExtractImage and
                    // the DIB fallback logic see a single image payload.
                    if (hasDib && format == ClipboardNative.CF_DIBV5)
                    {
                        continue;
                    }

                    if (format == ClipboardNative.CF_DIB || format == ClipboardNative.CF_DIBV5)
                    {
                        providesImageFormats = true;
                    }

                    var payload = CaptureFormat(format);
                    if (payload != null)
                    {
                        item.Formats.Add(payload);
                    }
                }

                // CF_BITMAP itself is never stored by CaptureFormat; when no DIB or DIBV5 was
                // listed (captured or not) the bitmap handle is converted to a DIB payload here
                // instead.
                if (!hasSpreadsheetCellData && !providesImageFormats)
                {
                    var bitmapPayload = CaptureBitmapAsDib();
                    if (bitmapPayload != null)
                    {
                        item.Formats.Add(bitmapPayload);
                    }
                }
            }
            finally
            {
                ClipboardNative.CloseClipboard();
            }

            // These run after CloseClipboard because they work only on the copied payloads, which
            // keeps the clipboard open as briefly as possible.
            NormalizeFileDropEffect(item);
            item.BuildPreviews();
        }
        catch
        {
        }

        return item;
    }

    /// <summary>
    /// Unlike FromClipboard this throws InvalidOperationException when the clipboard cannot be
    /// opened or emptied; the finally block closes it in both cases.
    /// </summary>
    public void ApplyToClipboard()
    {
        if (Formats.Count == 0)
        {
            return;
        }

        if (!ClipboardNative.OpenClipboard(IntPtr.Zero))
        {
            throw new InvalidOperationException("Unable to open the clipboard.");
        }

        try
        {
            // Emptying first replaces every existing format and gives this process ownership so
            // the following SetClipboardData calls are accepted.
            if (!ClipboardNative.EmptyClipboard())
            {
                throw new InvalidOperationException("Unable to empty the clipboard.");
            }

            foreach (var payload in Formats)
            {
                // A result of 0 means the payload has neither a name that registers nor a stored
                // id, so it is skipped.
                var format = ResolveFormatId(payload);
                if (format == 0)
                {
                    continue;
                }

                var handle = CreateClipboardHandle(payload);
                if (handle == IntPtr.Zero)
                {
                    continue;
                }

                // On success the system owns the handle; only when the call fails does the handle
                // still belong here and must be freed.
                if (ClipboardNative.SetClipboardData(format, handle) == IntPtr.Zero)
                {
                    FreeClipboardHandle(payload.Kind, handle);
                }
            }
        }
        finally
        {
            ClipboardNative.CloseClipboard();
        }
    }

    /// <summary>
    /// Each of files, image and text is added only when it yields data; if none does the method
    /// returns null rather than an empty DataObject.
    /// </summary>
    public System.Windows.Forms.DataObject? CreateDataObject()
    {
        if (IsEmpty && !HasText && !HasPreviewImage)
        {
            return null;
        }

        var dataObject = new System.Windows.Forms.DataObject();
        var hasContent = false;

        if (HasFileDrop)
        {
            var paths = GetFilePaths();
            if (paths.Count > 0)
            {
                var fileDropList = new System.Collections.Specialized.StringCollection();
                fileDropList.AddRange(paths.ToArray());
                dataObject.SetFileDropList(fileDropList);
                hasContent = true;
            }
        }

        var image = GetImageForTransfer();
        if (image != null)
        {
            dataObject.SetImage(image);
            hasContent = true;
        }

        // For file drops DataText is only the generated file list, so it is left out to avoid
        // pasting that list as text.
        if (HasText && !HasFileDrop)
        {
            dataObject.SetText(DataText);
            hasContent = true;
        }

        return hasContent ? dataObject : null;
    }

    /// <summary>
    /// A missing CF_HDROP payload or a parse error both give an empty list rather than null.
    /// </summary>
    public List<string> GetFilePaths()
    {
        var filePayload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_HDROP);
        if (filePayload == null)
        {
            return new List<string>();
        }

        try
        {
            return ParseFileDropList(filePayload.Data);
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Resets CapturedAt to now, records size metadata and replaces the full image with a thumbnail
    /// so a stored item holds only the small preview.
    /// </summary>
    public void PreparePreviewStorage()
    {
        CapturedAt = DateTime.Now;
        // Metadata must be read while DataImage is still alive, since its dimensions are lost once
        // it is disposed below.
        PopulateMetadata();

        if (DataImage == null)
        {
            return;
        }

        try
        {
            ReplacePreviewImage(ClipboardHistoryStore.CreateDisplayThumbnail(DataImage, ClipboardHistoryStore.PreviewMaxEdge));
            DataImage.Dispose();
            DataImage = null;
        }
        catch
        {
            // When the thumbnail cannot be made, a full-size copy of the image becomes the preview
            // instead and the original is still released.
            if (DataImage == null)
            {
                return;
            }

            ReplacePreviewImage(new Bitmap(DataImage));
            DataImage.Dispose();
            DataImage = null;
        }
    }

    /// <summary>
    /// Decodes the stored DIB payload, fills in missing dimensions and sets a thumbnail as the
    /// preview; the decoded full image is disposed once the thumbnail exists.
    /// </summary>
    public void RestoreImageFromStoredFormats()
    {
        var image = ExtractImage();
        if (image == null)
        {
            return;
        }

        if (!ImageWidth.HasValue || !ImageHeight.HasValue)
        {
            ImageWidth = image.Width;
            ImageHeight = image.Height;
        }

        try
        {
            ReplacePreviewImage(ClipboardHistoryStore.CreateDisplayThumbnail(image, ClipboardHistoryStore.PreviewMaxEdge));
        }
        catch
        {
            // The decoded image becomes the preview itself here, so it must not be disposed; the
            // early return skips the Dispose below.
            ReplacePreviewImage(image);
            return;
        }

        image.Dispose();
    }

    /// <summary>
    /// Takes ownership of preview; when the item has no DIB or DIBV5 payload the preview is also
    /// encoded as a CF_DIB payload so the item can be pasted as an image. Encoding errors are
    /// ignored and the preview is still adopted.
    /// </summary>
    public void AdoptLegacyPreview(Image preview)
    {
        var hasImageFormat = Formats.Any(format => format.FormatId == ClipboardNative.CF_DIB || format.FormatId == ClipboardNative.CF_DIBV5);
        if (!hasImageFormat)
        {
            try
            {
                using var bitmap = new Bitmap(preview);
                var dib = BitmapToDib(bitmap);
                if (dib != null)
                {
                    Formats.Add(new ClipboardFormatPayload
                    {
                        FormatId = ClipboardNative.CF_DIB,
                        Kind = ClipboardMediumKind.HGlobal,
                        Data = dib
                    });
                }

                if (!ImageWidth.HasValue || !ImageHeight.HasValue)
                {
                    ImageWidth = bitmap.Width;
                    ImageHeight = bitmap.Height;
                }
            }
            catch
            {
            }
        }

        ReplacePreviewImage(preview);
    }

    /// <summary>
    /// Disposes the previous preview before taking the new one, so callers must not keep using an
    /// image they passed in earlier.
    /// </summary>
    private void ReplacePreviewImage(Image? preview)
    {
        PreviewImage?.Dispose();
        PreviewImage = preview;
        HasPreviewImage = preview != null;
    }

    /// <summary>
    /// Also clears Formats, so a disposed item can no longer be applied to the clipboard.
    /// </summary>
    public void Dispose()
    {
        DataImage?.Dispose();
        DataImage = null;

        PreviewImage?.Dispose();
        PreviewImage = null;

        Formats.Clear();
    }

    /// <summary>
    /// With a live image, size comes from the stored DIB bytes when present, else from a
    /// four-bytes-per-pixel estimate; for file drops it is the sum of the listed file lengths.
    /// </summary>
    private void PopulateMetadata()
    {
        if (DataImage != null)
        {
            ImageWidth = DataImage.Width;
            ImageHeight = DataImage.Height;

            var imagePayload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_DIB || f.FormatId == ClipboardNative.CF_DIBV5);
            ContentSizeBytes = imagePayload?.Data.Length
                ?? EstimateBitmapBytes(DataImage);

            return;
        }

        if (HasFileDrop)
        {
            var paths = GetFilePaths();
            var totalBytes = 0L;
            foreach (var path in paths)
            {
                try
                {
                    // File.Exists is false for folders and missing paths, so those add nothing; a
                    // total of 0 leaves ContentSizeBytes unset.
                    if (File.Exists(path))
                    {
                        totalBytes += new FileInfo(path).Length;
                    }
                }
                catch
                {
                }
            }

            if (totalBytes > 0)
            {
                ContentSizeBytes = totalBytes;
            }
        }
    }

    /// <summary>
    /// Returns a new image each time, either a copy of DataImage or one decoded from the DIB
    /// payload, so the caller gets its own instance.
    /// </summary>
    private Image? GetImageForTransfer()
    {
        if (DataImage != null)
        {
            return new Bitmap(DataImage);
        }

        return ExtractImage();
    }

    /// <summary>
    /// Uses file names only, for example two files gives "2 files: a.txt, b.png"; a single file
    /// gives just its name.
    /// </summary>
    private string BuildFileDropTitle()
    {
        var paths = GetFilePaths();
        if (paths.Count == 0)
        {
            return "Files";
        }

        if (paths.Count == 1)
        {
            return Path.GetFileName(paths[0]);
        }

        var fileNames = string.Join(", ", paths.Select(Path.GetFileName));
        return $"{paths.Count} files: {fileNames}";
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF and trims, so "  a\r\nb\r " becomes "a\nb".
    /// </summary>
    private static string NormalizeDisplayText(string text)
    {
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal: 500 gives "500 B", 1536 gives "1.5 KB",
    /// 1048576 gives "1 MB".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024d:0.#} KB";
        }

        if (bytes < 1024L * 1024L * 1024L)
        {
            return $"{bytes / (1024d * 1024d):0.#} MB";
        }

        return $"{bytes / (1024d * 1024d * 1024d):0.#} GB";
    }

    /// <summary>
    /// Four bytes per pixel, so a 100 × 50 image is estimated at 20,000 bytes; the long cast keeps
    /// large images from overflowing int.
    /// </summary>
    private static long EstimateBitmapBytes(Image image)
    {
        return (long)image.Width * image.Height * 4;
    }

    /// <summary>
    /// EnumClipboardFormats starts from 0, returns the format after the one passed and returns 0 at
    /// the end, so the list keeps the clipboard's own order.
    /// </summary>
    private static List<(uint Format, string? Name)> EnumerateAvailableFormats()
    {
        var formats = new List<(uint Format, string? Name)>();
        uint format = 0;
        while ((format = ClipboardNative.EnumClipboardFormats(format)) != 0)
        {
            formats.Add((format, GetFormatName(format)));
        }

        return formats;
    }

    /// <summary>
    /// Registered names exist only for registered formats, so unnamed standard formats are judged
    /// by id alone; name matches ignore case.
    /// </summary>
    private static bool HasSpreadsheetCellData(IReadOnlyList<(uint Format, string? Name)> formats)
    {
        foreach (var (format, name) in formats)
        {
            if (format == ClipboardNative.CF_SYLK || format == ClipboardNative.CF_DIF)
            {
                return true;
            }

            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            if (name.StartsWith("Biff", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(name, "Csv", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(name, "XML Spreadsheet", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts the standard image ids plus registered image formats named PNG, JFIF, GIF or Bitmap.
    /// </summary>
    private static bool IsPictureFormat(uint format, string? formatName)
    {
        if (format == ClipboardNative.CF_BITMAP ||
            format == ClipboardNative.CF_METAFILEPICT ||
            format == ClipboardNative.CF_DIB ||
            format == ClipboardNative.CF_ENHMETAFILE ||
            format == ClipboardNative.CF_DIBV5 ||
            format == ClipboardNative.CF_TIFF)
        {
            return true;
        }

        if (string.IsNullOrEmpty(formatName))
        {
            return false;
        }

        return string.Equals(formatName, "PNG", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(formatName, "JFIF", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(formatName, "GIF", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(formatName, "Bitmap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for formats that are skipped, held as GDI handles or empty, so only formats
    /// with readable data become payloads.
    /// </summary>
    private static ClipboardFormatPayload? CaptureFormat(uint format)
    {
        if (ClipboardNative.IsSkippableFormat(format))
        {
            return null;
        }

        switch (format)
        {
            // These are never stored as payloads; a CF_BITMAP image is picked up later through
            // CaptureBitmapAsDib.
            case ClipboardNative.CF_BITMAP:
            case ClipboardNative.CF_METAFILEPICT:
            case ClipboardNative.CF_PALETTE:
                return null;
            case ClipboardNative.CF_ENHMETAFILE:
                return CaptureEnhMetaFile();
        }

        if (ClipboardNative.IsGdiHandleFormat(format))
        {
            return null;
        }

        var handle = ClipboardNative.GetClipboardData(format);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        // A null or empty copy, including one over the 64 MB limit, drops the format entirely.
        var bytes = CopyHGlobalBytes(handle);
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        return new ClipboardFormatPayload
        {
            FormatId = format,
            FormatName = GetFormatName(format),
            Kind = ClipboardMediumKind.HGlobal,
            Data = bytes
        };
    }

    /// <summary>
    /// Enhanced metafiles are stored as their serialized bits with the EnhMetaFile kind so
    /// CreateClipboardHandle can rebuild a metafile handle from them.
    /// </summary>
    private static ClipboardFormatPayload? CaptureEnhMetaFile()
    {
        var handle = ClipboardNative.GetClipboardData(ClipboardNative.CF_ENHMETAFILE);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        // The first call with no buffer asks only for the size; anything over 64 MB is refused
        // before allocating.
        var size = ClipboardNative.GetEnhMetaFileBits(handle, 0, null);
        if (size == 0 || size > 64 * 1024 * 1024)
        {
            return null;
        }

        var buffer = new byte[size];
        if (ClipboardNative.GetEnhMetaFileBits(handle, size, buffer) == 0)
        {
            return null;
        }

        return new ClipboardFormatPayload
        {
            FormatId = ClipboardNative.CF_ENHMETAFILE,
            FormatName = null,
            Kind = ClipboardMediumKind.EnhMetaFile,
            Data = buffer
        };
    }

    private static ClipboardFormatPayload? CaptureBitmapAsDib()
    {
        var handle = ClipboardNative.GetClipboardData(ClipboardNative.CF_BITMAP);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        // CopyImage gives a DIB-section copy owned by this code, so the clipboard's own bitmap
        // handle is never wrapped or freed here.
        var copyHandle = ClipboardNative.CopyImage(handle, ClipboardNative.IMAGE_BITMAP, 0, 0, ClipboardNative.LR_CREATEDIBSECTION);
        if (copyHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            using var image = Image.FromHbitmap(copyHandle);
            var dib = BitmapToDib(image);
            if (dib == null)
            {
                return null;
            }

            return new ClipboardFormatPayload
            {
                FormatId = ClipboardNative.CF_DIB,
                FormatName = null,
                Kind = ClipboardMediumKind.HGlobal,
                Data = dib
            };
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit path, including the null and exception returns, so the copied
            // bitmap handle is always deleted.
            ClipboardNative.DeleteObject(copyHandle);
        }
    }

    /// <summary>
    /// Copies the locked memory block into a managed array; blocks of size 0 or over 64 MB are
    /// rejected and the lock is always released.
    /// </summary>
    private static byte[]? CopyHGlobalBytes(IntPtr hGlobal)
    {
        var size = ClipboardNative.GlobalSize(hGlobal).ToUInt64();
        if (size == 0 || size > 64UL * 1024 * 1024)
        {
            return null;
        }

        var pointer = ClipboardNative.GlobalLock(hGlobal);
        if (pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[size];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            ClipboardNative.GlobalUnlock(hGlobal);
        }
    }

    /// <summary>
    /// Ids below 0xC000 return null without asking the system; names longer than the 256-character
    /// buffer are cut short.
    /// </summary>
    private static string? GetFormatName(uint format)
    {
        if (format < 0xC000)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(256);
        var length = ClipboardNative.GetClipboardFormatName(format, sb, sb.Capacity);
        return length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// A stored name is re-registered to get the id valid in the current session; standard formats
    /// with no name keep their stored id.
    /// </summary>
    private static uint ResolveFormatId(ClipboardFormatPayload payload)
    {
        if (!string.IsNullOrEmpty(payload.FormatName))
        {
            var registered = ClipboardNative.RegisterClipboardFormat(payload.FormatName);
            if (registered != 0)
            {
                return registered;
            }
        }

        return payload.FormatId;
    }

    /// <summary>
    /// Returns IntPtr.Zero on any failure, after freeing memory it had already allocated, so
    /// ApplyToClipboard can skip the payload.
    /// </summary>
    private static IntPtr CreateClipboardHandle(ClipboardFormatPayload payload)
    {
        if (payload.Kind == ClipboardMediumKind.EnhMetaFile)
        {
            return ClipboardNative.SetEnhMetaFileBits((uint)payload.Data.Length, payload.Data);
        }

        var handle = ClipboardNative.GlobalAlloc(0x0042u, (UIntPtr)payload.Data.Length);
        if (handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var pointer = ClipboardNative.GlobalLock(handle);
        if (pointer == IntPtr.Zero)
        {
            ClipboardNative.GlobalFree(handle);
            return IntPtr.Zero;
        }

        try
        {
            Marshal.Copy(payload.Data, 0, pointer, payload.Data.Length);
        }
        finally
        {
            ClipboardNative.GlobalUnlock(handle);
        }

        return handle;
    }

    /// <summary>
    /// Chooses the release call that matches how CreateClipboardHandle made the handle for that
    /// kind.
    /// </summary>
    private static void FreeClipboardHandle(ClipboardMediumKind kind, IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return;
        }

        if (kind == ClipboardMediumKind.EnhMetaFile)
        {
            ClipboardNative.DeleteEnhMetaFile(handle);
            return;
        }

        ClipboardNative.GlobalFree(handle);
    }

    /// <summary>
    /// Forces the "Preferred DropEffect" payload of a file drop to the four-byte value 1, replacing
    /// any captured value while keeping its format id, or adding the format when absent.
    /// </summary>
    private static void NormalizeFileDropEffect(ClipboardItem item)
    {
        if (!item.HasFileDrop)
        {
            return;
        }

        var existing = item.Formats.FindIndex(f => string.Equals(f.FormatName, "Preferred DropEffect", StringComparison.Ordinal));
        // BitConverter writes the uint in machine byte order, which on Windows gives a
        // little-endian DWORD.
        var moveEffect = BitConverter.GetBytes(1u);
        if (existing >= 0)
        {
            item.Formats[existing] = new ClipboardFormatPayload
            {
                FormatId = item.Formats[existing].FormatId,
                FormatName = "Preferred DropEffect",
                Kind = ClipboardMediumKind.HGlobal,
                Data = moveEffect
            };
            return;
        }

        var id = ClipboardNative.RegisterClipboardFormat("Preferred DropEffect");
        item.Formats.Add(new ClipboardFormatPayload
        {
            FormatId = id,
            FormatName = "Preferred DropEffect",
            Kind = ClipboardMediumKind.HGlobal,
            Data = moveEffect
        });
    }

    /// <summary>
    /// Unicode text is preferred over ANSI or OEM text; any earlier DataImage is disposed before
    /// being replaced by a freshly decoded one.
    /// </summary>
    private void BuildPreviews()
    {
        DataText = ExtractUnicodeText() ?? ExtractAnsiText() ?? string.Empty;
        // Gives file drops without text a readable DataText, which display code and
        // CreateDataObject must then treat as non-text.
        if (string.IsNullOrEmpty(DataText) && HasFileDrop)
        {
            DataText = BuildFileDropPreview();
        }

        DataImage?.Dispose();
        DataImage = ExtractImage();
    }

    private string? ExtractUnicodeText()
    {
        var payload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_UNICODETEXT);
        if (payload == null)
        {
            return null;
        }

        // TrimEnd removes the terminating null and any trailing zero padding in the copied block.
        return System.Text.Encoding.Unicode.GetString(payload.Data).TrimEnd('\0');
    }

    private string? ExtractAnsiText()
    {
        var payload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_TEXT || f.FormatId == ClipboardNative.CF_OEMTEXT);
        if (payload == null)
        {
            return null;
        }

        return System.Text.Encoding.Default.GetString(payload.Data).TrimEnd('\0');
    }

    /// <summary>
    /// Unlike BuildFileDropTitle, a single file shows its full path; several files show a count and
    /// their names.
    /// </summary>
    private string BuildFileDropPreview()
    {
        var payload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_HDROP);
        if (payload == null)
        {
            return "[Files]";
        }

        try
        {
            var paths = ParseFileDropList(payload.Data);
            if (paths.Count == 0)
            {
                return "[Files]";
            }

            var fileNames = string.Join(", ", paths.Select(Path.GetFileName));
            if (paths.Count == 1)
            {
                return paths[0];
            }

            return $"{paths.Count} files: {fileNames}";
        }
        catch
        {
            return "[Files]";
        }
    }

    /// <summary>
    /// Reads the fixed 20-byte header of the file-drop block: the list's byte offset at 0 and the
    /// wide-character flag at 16; a bad offset gives an empty list.
    /// </summary>
    private static List<string> ParseFileDropList(byte[] data)
    {
        var result = new List<string>();
        if (data.Length < 20)
        {
            return result;
        }

        var fileOffset = BitConverter.ToInt32(data, 0);
        var unicode = BitConverter.ToInt32(data, 16);
        if (fileOffset <= 0 || fileOffset >= data.Length)
        {
            return result;
        }

        if (unicode != 0)
        {
            // Paths are separated by nulls and the list ends with a double null, so splitting with
            // RemoveEmptyEntries yields just the paths.
            var text = System.Text.Encoding.Unicode.GetString(data, fileOffset, data.Length - fileOffset);
            foreach (var part in text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                result.Add(part);
            }
        }
        else
        {
            var text = System.Text.Encoding.Default.GetString(data, fileOffset, data.Length - fileOffset);
            foreach (var part in text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                result.Add(part);
            }
        }

        return result;
    }

    /// <summary>
    /// Decodes the first DIB or DIBV5 payload into a new image that the caller owns; null when none
    /// exists or decoding fails.
    /// </summary>
    private Image? ExtractImage()
    {
        var dibPayload = Formats.FirstOrDefault(f => f.FormatId == ClipboardNative.CF_DIB || f.FormatId == ClipboardNative.CF_DIBV5);
        if (dibPayload != null)
        {
            return DibToBitmap(dibPayload.Data);
        }

        return null;
    }

    /// <summary>
    /// Encodes the bitmap as a 40-byte header followed by uncompressed 32-bit pixels, with rows
    /// written bottom-up to match the positive height.
    /// </summary>
    private static byte[]? BitmapToDib(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        using var clone = bitmap.Clone(rect, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bits = clone.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        try
        {
            const int headerSize = 40;
            var stride = bits.Stride;
            var rowSize = Math.Abs(stride);
            // For a 3 × 2 image the stride is 12, so the pixel data is 24 bytes and the whole DIB
            // is 64 bytes.
            var imageDataSize = rowSize * clone.Height;
            var dib = new byte[headerSize + imageDataSize];

            BitConverter.GetBytes(headerSize).CopyTo(dib, 0);
            BitConverter.GetBytes(clone.Width).CopyTo(dib, 4);
            BitConverter.GetBytes(clone.Height).CopyTo(dib, 8);
            BitConverter.GetBytes((short)1).CopyTo(dib, 12);
            BitConverter.GetBytes((short)32).CopyTo(dib, 14);
            BitConverter.GetBytes(0).CopyTo(dib, 16);
            BitConverter.GetBytes(imageDataSize).CopyTo(dib, 20);

            for (var y = 0; y < clone.Height; y++)
            {
                var source = bits.Scan0 + (y * stride);
                // Source row y lands at row Height-1-y; in the 3 × 2 example row 0 is written at
                // offset 52 and row 1 at offset 40.
                var destination = headerSize + ((clone.Height - 1 - y) * rowSize);
                Marshal.Copy(source, dib, destination, rowSize);
            }

            return dib;
        }
        finally
        {
            clone.UnlockBits(bits);
        }
    }

    /// <summary>
    /// Wraps the DIB in a bitmap file header so Image.FromStream can decode it; short, malformed or
    /// undecodable data gives null.
    /// </summary>
    private static Image? DibToBitmap(byte[] dib)
    {
        if (dib.Length < 40)
        {
            return null;
        }

        try
        {
            var headerSize = BitConverter.ToInt32(dib, 0);
            if (headerSize < 40 || headerSize > dib.Length)
            {
                return null;
            }

            var width = BitConverter.ToInt32(dib, 4);
            // The absolute value accepts top-down DIBs, whose stored height is negative.
            var height = Math.Abs(BitConverter.ToInt32(dib, 8));
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // For the 64-byte DIB above the file is 78 bytes long.
            var fileSize = 14 + dib.Length;
            var fileBytes = new byte[fileSize];
            fileBytes[0] = (byte)'B';
            fileBytes[1] = (byte)'M';
            BitConverter.GetBytes(fileSize).CopyTo(fileBytes, 2);
            // The pixel offset is 14 plus the header size, the three DWORD color masks that follow
            // a 40-byte BI_BITFIELDS header, and the color table (biClrUsed entries of 4 bytes, or
            // 2^biBitCount when biClrUsed is 0 and biBitCount is 8 or less). A 40-byte BI_RGB
            // header at 32 bits gives 54; at 4 bits with 16 colors it gives 118.
            var bitCount = BitConverter.ToInt16(dib, 14);
            var compression = BitConverter.ToInt32(dib, 16);
            var colorsUsed = BitConverter.ToInt32(dib, 32);
            var masksSize = headerSize == 40 && compression == 3 ? 12 : 0;
            var colorTableSize = 4 * (colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0);
            BitConverter.GetBytes(14 + headerSize + masksSize + colorTableSize).CopyTo(fileBytes, 10);
            Buffer.BlockCopy(dib, 0, fileBytes, 14, dib.Length);

            using var ms = new MemoryStream(fileBytes);
            using var image = Image.FromStream(ms);
            // Copying into a new Bitmap detaches the result from the memory stream, which is
            // disposed when the method returns.
            return new Bitmap(image);
        }
        catch
        {
            return null;
        }
    }
}
