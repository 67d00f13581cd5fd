/*
 * Stores clipboard histories as files under the per-user local application data folder. Each
 * channel has a directory holding index.json, an ordered list of item ids, and an items folder
 * with one JSON file per item; preview PNGs share one previews folder and are named by item id.
 * ClipboardHistory calls SaveItem and SaveOrder when it changes and LoadInto when it starts, and
 * LoadInto first converts older single-file histories into the per-item layout. Text files are
 * written to a temporary file and then copied over the target. A private flag set by
 * DeleteHistoryFiles makes every later save in the process return without writing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace PeldaTec
{
    public static class ClipboardHistoryStore
    {
        /// <summary>
        /// Longest side, in pixels, of preview PNGs written by SavePreviewImage.
        /// </summary>
        public const int PreviewMaxEdge = 48;
        /// <summary>
        /// Becomes nonzero in DeleteHistoryFiles and is never cleared in this class. It is read
        /// with Volatile and written with Interlocked so other threads see the change.
        /// </summary>
        private static int _persistSuppressed;
        /// <summary>
        /// Shared by every read and write: output is indented, and null properties such as an
        /// absent DataText or ImageWidth are left out of the files.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Root for all stored data; CreateDirectory calls on the deeper paths create it when
        /// missing.
        /// </summary>
        public static string RootDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldaTec");

        public static string HistoryDirectory => Path.Combine(RootDirectory, "history");
        public static string PreviewsDirectory => Path.Combine(HistoryDirectory, "previews");
        /// <summary>
        /// Single-file history predating channels; read only as channel 0's migration source.
        /// </summary>
        public static string HistoryFilePath => Path.Combine(HistoryDirectory, "history.json");

        /// <summary>
        /// Folder for one channel, for example history/channel-2, holding index.json and the items
        /// folder.
        /// </summary>
        public static string GetChannelDirectory(int channelIndex) =>
            Path.Combine(HistoryDirectory, $"channel-{channelIndex}");

        public static string GetChannelIndexPath(int channelIndex) =>
            Path.Combine(GetChannelDirectory(channelIndex), "index.json");

        public static string GetChannelItemsDirectory(int channelIndex) =>
            Path.Combine(GetChannelDirectory(channelIndex), "items");

        /// <summary>
        /// The N format writes the Guid as 32 hex digits without hyphens, the same form
        /// CleanupOrphanPreviewsAcrossChannels parses back from preview names.
        /// </summary>
        public static string GetItemPath(int channelIndex, Guid itemId) =>
            Path.Combine(GetChannelItemsDirectory(channelIndex), $"{itemId:N}.json");

        /// <summary>
        /// Per-channel single-file layout that MigrateLegacyChannelIfNeeded converts into index and
        /// item files.
        /// </summary>
        public static string GetLegacyChannelHistoryPath(int channelIndex) =>
            Path.Combine(HistoryDirectory, $"channel-{channelIndex}.json");

        [Obsolete("Use GetChannelIndexPath and GetChannelItemsDirectory.")]
        public static string GetChannelHistoryPath(int channelIndex) =>
            GetLegacyChannelHistoryPath(channelIndex);

        /// <summary>
        /// True if the new index, the items folder or the legacy file exists, so a channel that has
        /// not been migrated still counts.
        /// </summary>
        public static bool ChannelHistoryExists(int channelIndex) =>
            File.Exists(GetChannelIndexPath(channelIndex)) ||
            Directory.Exists(GetChannelItemsDirectory(channelIndex)) ||
            File.Exists(GetLegacyChannelHistoryPath(channelIndex));

        public static void EnsureDirectories()
        {
            // CreateDirectory also creates missing parents and does nothing when the path exists,
            // so this sets up both the history and previews folders.
            Directory.CreateDirectory(PreviewsDirectory);
        }

        public static void EnsureChannelDirectories(int channelIndex)
        {
            EnsureDirectories();
            Directory.CreateDirectory(GetChannelItemsDirectory(channelIndex));
        }

        public static Bitmap CreateDisplayThumbnail(Image source, int maxEdge) => CreateThumbnail(source, maxEdge);

        /// <summary>
        /// Scales the image to fit within PreviewMaxEdge and writes it as a PNG named by the item
        /// id, replacing any earlier file; returns that path.
        /// </summary>
        public static string SavePreviewImage(Guid itemId, Image source)
        {
            EnsureDirectories();
            string path = GetPreviewPath(itemId);
            using (Bitmap thumb = CreateThumbnail(source, PreviewMaxEdge))
            {
                thumb.Save(path, ImageFormat.Png);
            }

            return path;
        }

        public static void DeleteHistoryFiles()
        {
            // Set before deleting so later save calls return early instead of recreating files; it
            // stays set after this method returns.
            Interlocked.Exchange(ref _persistSuppressed, 1);
            TryDeleteFile(HistoryFilePath);
            ClipboardChannels.DeleteAllChannelFiles();
            try
            {
                // Only preview files are deleted here; the channel folders are left to
                // DeleteAllChannelFiles.
                if (Directory.Exists(PreviewsDirectory))
                {
                    foreach (string file in Directory.EnumerateFiles(PreviewsDirectory))
                    {
                        TryDeleteFile(file);
                    }
                }

                // The history folder is removed only when nothing remains in it; the non-recursive
                // Delete would throw otherwise, and errors are swallowed.
                if (Directory.Exists(HistoryDirectory) && !Directory.EnumerateFileSystemEntries(HistoryDirectory).Any())
                {
                    Directory.Delete(HistoryDirectory, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>Remove all persisted files for one history tab.</summary>
        public static void DeleteChannelHistory(int channelIndex)
        {
            TryDeleteDirectory(GetChannelDirectory(channelIndex));
            TryDeleteFile(GetLegacyChannelHistoryPath(channelIndex));
            // Also removes the renamed file left behind by a completed legacy migration.
            TryDeleteFile(GetLegacyChannelHistoryPath(channelIndex) + ".migrated");
        }

        /// <summary>Write an empty index for one history tab.</summary>
        public static void SaveEmpty(int channelIndex)
        {
            if (Volatile.Read(ref _persistSuppressed) != 0)
            {
                return;
            }

            EnsureChannelDirectories(channelIndex);
            // Writes an empty id list, so a later load finds the index and restores nothing.
            WriteIndex(channelIndex, Array.Empty<Guid>());
        }

        public static void DeleteHistoryFilesIfConfigured()
        {
            try
            {
                // Exceptions from loading settings or from deleting are all swallowed.
                if (!AppSettings.Load().IsDeleteHistoryOnCloseEnabled)
                {
                    return;
                }

                DeleteHistoryFiles();
            }
            catch
            {
            }
        }

        public static void DeletePreviewImage(Guid itemId)
        {
            TryDeleteFile(GetPreviewPath(itemId));
        }

        public static Image LoadPreviewImage(Guid itemId)
        {
            string path = GetPreviewPath(itemId);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using Image source = Image.FromStream(fs);
                // The decoded image is copied into a new Bitmap before the stream and source are
                // disposed, so the returned image does not depend on the open file.
                return new Bitmap(source);
            }
            catch
            {
                // A corrupt or unreadable PNG gives null, the same as a missing file.
                return null;
            }
        }

        public static void SaveItem(int channelIndex, ClipboardItem item)
        {
            if (Volatile.Read(ref _persistSuppressed) != 0)
            {
                return;
            }

            EnsureChannelDirectories(channelIndex);
            // ToStoredItem drops FileContents formats and encodes each payload as base64.
            string itemJson = JsonSerializer.Serialize(ToStoredItem(item), JsonOptions);
            WriteTextAtomic(GetItemPath(channelIndex, item.Id), itemJson);
        }

        /// <summary>
        /// Replaces the channel's whole index with this order; the ids are not checked against
        /// existing item files.
        /// </summary>
        public static void SaveOrder(int channelIndex, IReadOnlyList<Guid> orderedItemIds)
        {
            if (Volatile.Read(ref _persistSuppressed) != 0)
            {
                return;
            }

            EnsureChannelDirectories(channelIndex);
            WriteIndex(channelIndex, orderedItemIds);
        }

        /// <summary>
        /// Both deletions are best-effort, and missing files are fine. The index is not changed
        /// here.
        /// </summary>
        public static void DeleteItem(int channelIndex, Guid itemId)
        {
            TryDeleteFile(GetItemPath(channelIndex, itemId));
            DeletePreviewImage(itemId);
        }

        /// <summary>
        /// Migrates legacy data first, then loads each listed id in index order and skips ids whose
        /// files are missing or unreadable. ReplaceItems runs whenever the index lists at least one
        /// id, so if every item fails to load the history becomes empty. A missing, empty or
        /// unparsable index leaves the history as it was.
        /// </summary>
        public static void LoadInto(ClipboardHistory history, int channelIndex)
        {
            EnsureDirectories();
            MigrateLegacyChannelIfNeeded(channelIndex);

            string indexPath = GetChannelIndexPath(channelIndex);
            if (!File.Exists(indexPath))
            {
                return;
            }

            try
            {
                string indexJson = File.ReadAllText(indexPath);
                ChannelOrderDocument document = JsonSerializer.Deserialize<ChannelOrderDocument>(indexJson, JsonOptions);
                if (document?.ItemIds == null || document.ItemIds.Count == 0)
                {
                    return;
                }

                List<ClipboardItem> restored = new List<ClipboardItem>();
                foreach (Guid itemId in document.ItemIds)
                {
                    ClipboardItem item = LoadItem(channelIndex, itemId);
                    if (item != null)
                    {
                        restored.Add(item);
                    }
                }

                history.ReplaceItems(restored);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for a missing, unparsable or null item file, or for an item FromStoredItem
        /// rejects. A file without an Id takes the id used to find it.
        /// </summary>
        private static ClipboardItem LoadItem(int channelIndex, Guid itemId)
        {
            string itemPath = GetItemPath(channelIndex, itemId);
            if (!File.Exists(itemPath))
            {
                return null;
            }

            try
            {
                string itemJson = File.ReadAllText(itemPath);
                StoredClipboardItem stored = JsonSerializer.Deserialize<StoredClipboardItem>(itemJson, JsonOptions);
                if (stored == null)
                {
                    return null;
                }

                if (stored.Id == Guid.Empty)
                {
                    // Guid.Empty marks an absent Id, since the JSON property may be missing.
                    stored.Id = itemId;
                }

                return FromStoredItem(stored);
            }
            catch
            {
                return null;
            }
        }

        private static void WriteIndex(int channelIndex, IReadOnlyList<Guid> orderedItemIds)
        {
            // ToList copies the ids, so the document does not hold the caller's list.
            ChannelOrderDocument document = new ChannelOrderDocument
            {
                ItemIds = orderedItemIds.ToList()
            };

            string json = JsonSerializer.Serialize(document, JsonOptions);
            WriteTextAtomic(GetChannelIndexPath(channelIndex), json);
        }

        /// <summary>
        /// Runs only when the channel has no index yet; channel 0 falls back to history.json when
        /// it has no per-channel legacy file. Each legacy entry becomes its own item file, entries
        /// without an Id get a new one, and rejected entries are skipped, with legacy order kept in
        /// the index. The source is then renamed to .migrated, or deleted if renaming fails, so
        /// later loads skip migration.
        /// </summary>
        private static void MigrateLegacyChannelIfNeeded(int channelIndex)
        {
            string indexPath = GetChannelIndexPath(channelIndex);
            if (File.Exists(indexPath))
            {
                return;
            }

            string legacyPath = GetLegacyChannelHistoryPath(channelIndex);
            if (!File.Exists(legacyPath))
            {
                if (channelIndex == 0 && File.Exists(HistoryFilePath))
                {
                    legacyPath = HistoryFilePath;
                }
                else
                {
                    return;
                }
            }

            try
            {
                string json = File.ReadAllText(legacyPath);
                HistoryDocument legacy = JsonSerializer.Deserialize<HistoryDocument>(json, JsonOptions);
                // An unparsable file throws and is caught below, leaving the legacy file in place,
                // so the next load tries again.
                if (legacy?.Items == null)
                {
                    return;
                }

                EnsureChannelDirectories(channelIndex);
                List<Guid> orderedIds = new List<Guid>();
                foreach (StoredClipboardItem stored in legacy.Items)
                {
                    if (stored.Id == Guid.Empty)
                    {
                        stored.Id = Guid.NewGuid();
                    }

                    ClipboardItem item = FromStoredItem(stored);
                    if (item == null)
                    {
                        continue;
                    }

                    // The round trip through ClipboardItem gives migrated entries the same format
                    // filtering and empty-item rejection as normal saves.
                    string itemJson = JsonSerializer.Serialize(ToStoredItem(item), JsonOptions);
                    WriteTextAtomic(GetItemPath(channelIndex, item.Id), itemJson);
                    orderedIds.Add(item.Id);
                    // Only the file matters here, so the in-memory item is released at once.
                    item.Dispose();
                }

                WriteIndex(channelIndex, orderedIds);

                string migratedPath = legacyPath + ".migrated";
                // File.Move fails when the target exists, so an older .migrated file is removed
                // first.
                TryDeleteFile(migratedPath);
                try
                {
                    File.Move(legacyPath, migratedPath);
                }
                catch
                {
                    TryDeleteFile(legacyPath);
                }
            }
            catch
            {
            }
        }

        private static string GetPreviewPath(Guid itemId)
        {
            return Path.Combine(PreviewsDirectory, $"{itemId:N}.png");
        }

        /// <summary>
        /// The text goes to a .tmp sibling that is then copied over the target, so a failure while
        /// writing leaves the earlier file as it was; the temporary file is removed best-effort
        /// afterwards.
        /// </summary>
        private static void WriteTextAtomic(string filePath, string contents)
        {
            // GetDirectoryName returns null for a root path, and the history folder is used
            // instead.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? HistoryDirectory);
            string tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, contents);
            File.Copy(tempPath, filePath, true);
            TryDeleteFile(tempPath);
        }

        /// <summary>
        /// Up to three tries in a row with no delay. The read-only attribute is cleared first
        /// because File.Delete refuses read-only files, and all failures are swallowed.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return;
                    }

                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    return;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Files are deleted one by one first, which clears read-only attributes, and then the tree
        /// is removed; errors are swallowed.
        /// </summary>
        private static void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return;
                }

                foreach (string file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
                {
                    TryDeleteFile(file);
                }

                Directory.Delete(directoryPath, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the item's fields into the JSON shape, keeping only formats that pass
        /// IsPersistableFormat and turning each payload into base64 text.
        /// </summary>
        private static StoredClipboardItem ToStoredItem(ClipboardItem item)
        {
            return new StoredClipboardItem
            {
                Id = item.Id,
                CapturedAt = item.CapturedAt,
                DataText = item.DataText,
                ImageWidth = item.ImageWidth,
                ImageHeight = item.ImageHeight,
                ContentSizeBytes = item.ContentSizeBytes,
                HasPreviewImage = item.HasPreviewImage,
                Formats = item.Formats
                    .Where(IsPersistableFormat)
                    .Select(format => new StoredFormatPayload
                    {
                        FormatId = format.FormatId,
                        FormatName = format.FormatName,
                        Kind = format.Kind,
                        DataBase64 = Convert.ToBase64String(format.Data)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Rebuilds an item and its format payloads, then restores its image from them. A stored
        /// preview PNG is adopted only when the formats yield no image. The item is disposed and
        /// null returned when it reports IsEmpty and has neither a preview nor text.
        /// </summary>
        private static ClipboardItem FromStoredItem(StoredClipboardItem stored)
        {
            ClipboardItem item = new ClipboardItem
            {
                Id = stored.Id,
                CapturedAt = stored.CapturedAt,
                DataText = stored.DataText ?? string.Empty,
                ImageWidth = stored.ImageWidth,
                ImageHeight = stored.ImageHeight,
                ContentSizeBytes = stored.ContentSizeBytes
            };

            if (stored.Formats != null)
            {
                // When CF_DIB is stored, CF_DIBV5 is skipped on restore so the image is not
                // restored twice.
                bool hasMaterializedDib = stored.Formats.Any(format => format.FormatId == ClipboardNative.CF_DIB);
                foreach (StoredFormatPayload format in stored.Formats)
                {
                    // Formats without data are skipped instead of being added with empty bytes.
                    if (string.IsNullOrEmpty(format.DataBase64))
                    {
                        continue;
                    }

                    if (hasMaterializedDib && format.FormatId == ClipboardNative.CF_DIBV5)
                    {
                        continue;
                    }

                    try
                    {
                        // FromBase64String throws on malformed text; only that format is dropped
                        // and the rest still load.
                        item.Formats.Add(new ClipboardFormatPayload
                        {
                            FormatId = format.FormatId,
                            FormatName = format.FormatName,
                            Kind = format.Kind,
                            Data = Convert.FromBase64String(format.DataBase64)
                        });
                    }
                    catch
                    {
                    }
                }
            }

            item.RestoreImageFromStoredFormats();

            if (item.PreviewImage == null && stored.HasPreviewImage)
            {
                Image legacyPreview = LoadPreviewImage(item.Id);
                if (legacyPreview != null)
                {
                    item.AdoptLegacyPreview(legacyPreview);
                }
            }

            if (item.IsEmpty && !item.HasPreviewImage && string.IsNullOrEmpty(item.DataText))
            {
                item.Dispose();
                return null;
            }

            return item;
        }

        /// <summary>
        /// A nameless format is kept; only FileContents, matched without regard to case, is left
        /// out.
        /// </summary>
        private static bool IsPersistableFormat(ClipboardFormatPayload format)
        {
            if (string.IsNullOrEmpty(format.FormatName))
            {
                return true;
            }

            return !format.FormatName.Equals("FileContents", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Delete preview PNGs not referenced by any channel index.</summary>
        public static void CleanupOrphanPreviewsAcrossChannels()
        {
            try
            {
                HashSet<Guid> referenced = new HashSet<Guid>();
                // Each channel is migrated first, so channels that exist only in legacy form add
                // their ids before any PNG is judged unreferenced.
                for (int ch = ClipboardChannels.MinimumIndex; ch <= ClipboardChannels.MaximumIndex; ch++)
                {
                    MigrateLegacyChannelIfNeeded(ch);
                    string indexPath = GetChannelIndexPath(ch);
                    if (!File.Exists(indexPath))
                    {
                        continue;
                    }

                    try
                    {
                        string json = File.ReadAllText(indexPath);
                        // An unreadable index is skipped, and its ids stay out of the referenced
                        // set.
                        ChannelOrderDocument doc = JsonSerializer.Deserialize<ChannelOrderDocument>(json, JsonOptions);
                        if (doc?.ItemIds == null)
                        {
                            continue;
                        }

                        foreach (Guid id in doc.ItemIds)
                        {
                            referenced.Add(id);
                        }
                    }
                    catch
                    {
                    }
                }

                if (!Directory.Exists(PreviewsDirectory))
                {
                    return;
                }

                foreach (string file in Directory.EnumerateFiles(PreviewsDirectory, "*.png"))
                {
                    // Only PNGs whose names parse as 32-digit hex Guids are considered; other
                    // files stay.
                    if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out Guid id) &&
                        !referenced.Contains(id))
                    {
                        TryDeleteFile(file);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scales proportionally so the image fits inside a maxEdge square and never enlarges it:
        /// 200×100 with maxEdge 48 gives scale min(0.24, 0.48) = 0.24 and a 48×24 thumbnail.
        /// Non-positive dimensions give a 1×1 bitmap.
        /// </summary>
        private static Bitmap CreateThumbnail(Image source, int maxEdge)
        {
            int width = source.Width;
            int height = source.Height;
            if (width <= 0 || height <= 0)
            {
                return new Bitmap(1, 1);
            }

            double scale = Math.Min(maxEdge / (double)width, maxEdge / (double)height);
            if (scale > 1)
            {
                scale = 1;
            }

            // Each side is kept to at least 1 pixel: 1000×2 at 48 scales the height to 0.096,
            // which rounds to 0 and becomes 1.
            int newWidth = Math.Max(1, (int)System.Math.Round(width * scale));
            int newHeight = Math.Max(1, (int)System.Math.Round(height * scale));

            Bitmap thumb = new Bitmap(newWidth, newHeight);
            using (Graphics g = Graphics.FromImage(thumb))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, newWidth, newHeight);
            }

            return thumb;
        }

        /// <summary>
        /// Shape of legacy single-file histories, read only during migration.
        /// </summary>
        private sealed class HistoryDocument
        {
            public List<StoredClipboardItem> Items { get; set; } = new List<StoredClipboardItem>();
        }

        /// <summary>
        /// Shape of index.json: item ids in list order, newest first.
        /// </summary>
        private sealed class ChannelOrderDocument
        {
            public List<Guid> ItemIds { get; set; } = new List<Guid>();
        }

        /// <summary>
        /// On-disk form of one item; null text and size fields are left out when written.
        /// </summary>
        private sealed class StoredClipboardItem
        {
            public Guid Id { get; set; }
            public DateTime CapturedAt { get; set; }
            public string DataText { get; set; }
            public int? ImageWidth { get; set; }
            public int? ImageHeight { get; set; }
            public long? ContentSizeBytes { get; set; }
            /// <summary>
            /// Tells FromStoredItem to look for a preview PNG by id when the formats yield no
            /// image.
            /// </summary>
            public bool HasPreviewImage { get; set; }
            public List<StoredFormatPayload> Formats { get; set; }
        }

        private sealed class StoredFormatPayload
        {
            public uint FormatId { get; set; }
            public string FormatName { get; set; }
            public ClipboardMediumKind Kind { get; set; }
            /// <summary>
            /// The payload bytes as base64 text.
            /// </summary>
            public string DataBase64 { get; set; }
        }
    }
}
