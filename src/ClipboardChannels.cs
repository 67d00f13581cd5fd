using System.Text.Json;

namespace PeldaTec;

/// <summary>
/// Channel 0-9 yönetimini yapan sınıf.
/// Kullandığım teknik:
/// - Aktif channel index'ini ayarlardan okuyup kendi ActiveIndex alanında tutan bir kontrol sınıfı.
/// - Her channel'ın history'sini ayrı dosyalarda saklayan sistem.
/// - Channel 0 boşken açıldığında eski history.json dosyasındaki kayıtları channel 0'a taşıyan migration sistemi.
/// - Uygulama açılışında mevcut channel dosyalarına göre Indexes/Count/CanDelete/CanAdd değerlerini belirleyen dinamik liste sistemi.
/// Bu yapının amacı channel history, channel switching, channel file ve migration mantığını ayrı ve kapsüllü yapmaktır.
/// </summary>
public sealed class ClipboardChannels
{
    #region Tanımlamalar ve Sınırlar
    public const int MinimumIndex = 0;
    public const int MaximumIndex = 9;

    // Aktif channel.
    public int ActiveIndex { get; private set; }

    // channels.json source of truth listesi. Örnek: [0,1,2,3]
    private readonly List<int> _channelIndexes = new() { 0 };
    /// <summary>
    /// Sorted ascending after every load and add, with no duplicates and only values 0 through 9,
    /// so index 0 is always the lowest channel.
    /// </summary>
    public IReadOnlyList<int> Indexes => _channelIndexes;
    public int Count => _channelIndexes.Count;
    public bool CanDelete => _channelIndexes.Count > 1;
    /// <summary>
    /// True while fewer than ten channels exist, because at most ten indexes (0 through 9) fit.
    /// </summary>
    public bool CanAdd => _channelIndexes.Count <= MaximumIndex;
    #endregion

    #region Çalışma Anı ve Genel Ayar Metotları
    // Uygulama açılırken aktif channel'ı belirleyen fonksiyon.
    public void Load(AppSettings settings)
    {
        ClipboardHistoryStore.EnsureDirectories();

        // Channel 0 boşken install/update sonrası eski history.json varsa Channel 0'a taşı.
        MigrateLegacyHistoryIfNeeded();

        // Sadece channels.json'dan diziyi yükle. Eski ayarlardaki dizi fallback'ine itibar edilmez.
        LoadChannelIndexFile();

        // A saved index that no longer exists, for example a deleted channel, falls back to the
        // lowest existing channel.
        int requested = settings.CurrentChannelIndex;
        if (!_channelIndexes.Contains(requested))
        {
            requested = _channelIndexes[0];
        }

        ActiveIndex = requested;
        // Written back so the settings never point at a channel missing from the list.
        settings.CurrentChannelIndex = ActiveIndex;
    }

    // Aktif channel history'sini yükleyip yerleştiren metot.
    public void LoadActiveHistory(ClipboardHistory history)
    {
        history.ChannelIndex = ActiveIndex;
        // Cleared first so entries from the previous channel never remain if the load finds
        // nothing.
        history.Clear();
        ClipboardHistoryStore.LoadInto(history, ActiveIndex);
    }

    public void PersistActiveHistory(ClipboardHistory history)
    {
        history.ChannelIndex = ActiveIndex;
        history.Persist();
        // Saving the index file here records the active index together with the list on every
        // persist.
        SaveChannelIndexFile();
    }

    // Channels değiştirilirken çağrılan fonksiyon, her türlü history kaydetme işlemini burada yapıyoruz.
    public bool SwitchTo(int channelIndex, ClipboardHistory history, AppSettings settings)
    {
        if (channelIndex is < MinimumIndex or > MaximumIndex)
        {
            return false;
        }
        
        // Switching to the already active channel does nothing; an index not yet in the list falls
        // through and is created.
        if (channelIndex == ActiveIndex && _channelIndexes.Contains(channelIndex))
        {
            return false;
        }

        // The outgoing channel is saved before ActiveIndex changes; otherwise its entries would be
        // written under the new index.
        PersistActiveHistory(history);

        if (!_channelIndexes.Contains(channelIndex))
        {
            _channelIndexes.Add(channelIndex);
            _channelIndexes.Sort();
            // An empty file is written at once so the channel is still found on the next start
            // even without channels.json.
            ClipboardHistoryStore.SaveEmpty(channelIndex);
        }

        ActiveIndex = channelIndex;
        settings.CurrentChannelIndex = ActiveIndex;
        settings.Save();
        SaveChannelIndexFile();
        // Loaded last, after ActiveIndex and settings are updated, so the history reads the new
        // channel's file.
        LoadActiveHistory(history);
        return true;
    }
    #endregion

    #region Channel Ekleme/Silme İşlemleri
    // Kullanıcı channel'ı elle eklerken çağrılan metot.
    public bool AddChannel(ClipboardHistory history, AppSettings settings)
    {
        // Returns the lowest unused index, so with channels [0,2] a new channel gets 1, not 3.
        int? nextFree = FindNextAvailableIndex();
        if (nextFree is null)
        {
            return false;
        }

        return SwitchTo(nextFree.Value, history, settings);
    }

    public bool DeleteActiveChannel(ClipboardHistory history, AppSettings settings)
    {
        // The last remaining channel can never be deleted, which keeps the list non-empty for the
        // lookups below.
        if (!CanDelete)
        {
            return false;
        }

        int deletedIndex = ActiveIndex;
        // Persisted before the file is deleted, so the write does not leave a file behind for the
        // deleted index.
        PersistActiveHistory(history);
        ClipboardHistoryStore.DeleteChannelHistory(deletedIndex);
        _channelIndexes.Remove(deletedIndex);

        // 3'ü silince 1'e değil, onun altındaki 2'ye geçsin. Yoksa küçük indexlere düşsün.
        int next = _channelIndexes.Where(index => index < deletedIndex).DefaultIfEmpty(_channelIndexes[0]).Max();
        // With [0,2,5], deleting 5 picks 2; deleting 0 picks the lowest left, 2.
        ActiveIndex = next;
        settings.CurrentChannelIndex = ActiveIndex;
        settings.Save();
        SaveChannelIndexFile();
        LoadActiveHistory(history);
        return true;
    }
    #endregion

    #region Channel Bilgileri ve Dosya Tarafı
    public static string ChannelsFilePath =>
        Path.Combine(ClipboardHistoryStore.HistoryDirectory, "channels.json");

    public static void DeleteAllChannelFiles()
    {
        // Every slot from 0 to 9 is removed, along with the legacy file and its ".migrated" copy,
        // whether or not it is in the list.
        TryDeleteFile(ChannelsFilePath);

        for (int i = MinimumIndex; i <= MaximumIndex; i++)
        {
            ClipboardHistoryStore.DeleteChannelHistory(i);
        }

        TryDeleteFile(ClipboardHistoryStore.HistoryFilePath);
        TryDeleteFile(ClipboardHistoryStore.HistoryFilePath + ".migrated");
    }

    private int? FindNextAvailableIndex()
    {
        for (int i = MinimumIndex; i <= MaximumIndex; i++)
        {
            if (!_channelIndexes.Contains(i))
            {
                return i;
            }
        }

        return null;
    }

    private void LoadChannelIndexFile()
    {
        // Cleared before reading so a failed or partial parse leaves only valid indexes, not stale
        // ones.
        _channelIndexes.Clear();

        try
        {
            if (File.Exists(ChannelsFilePath))
            {
                string json = File.ReadAllText(ChannelsFilePath);
                ChannelIndexDocument? document = JsonSerializer.Deserialize<ChannelIndexDocument>(json, JsonOptions);

                if (document?.ChannelIndexes is not null)
                {
                    // Duplicates and out-of-range values in the file are dropped and order is
                    // restored, so a hand-edited file cannot break the list rules.
                    foreach (int index in document.ChannelIndexes.Distinct().OrderBy(value => value))
                    {
                        if (index is >= MinimumIndex and <= MaximumIndex)
                        {
                            _channelIndexes.Add(index);
                        }
                    }
                }
            }
        }
        catch
        {
            // channels.json bozuksa mevcut history dosyalarından diziyi tekrar üretiriz.
        }

        // Reached both when the file is missing and when it is unreadable or empty, because the
        // catch block swallows parse errors.
        if (_channelIndexes.Count == 0)
        {
            // channels.json yoksa mevcut channel history dosyalarından diziyi çıkar.
            for (int i = MinimumIndex; i <= MaximumIndex; i++)
            {
                if (ClipboardHistoryStore.ChannelHistoryExists(i))
                {
                    _channelIndexes.Add(i);
                }
            }
        }

        // Hiç channel yoksa ilk kurulum için Channel 0 açılır.
        if (_channelIndexes.Count == 0)
        {
            _channelIndexes.Add(MinimumIndex);
        }

        // Rewrites the file at once so a rebuilt or cleaned list becomes the stored version.
        SaveChannelIndexFile();
    }
    private void SaveChannelIndexFile()
    {
        try
        {
            ClipboardHistoryStore.EnsureDirectories();

            var document = new ChannelIndexDocument
            {
                ChannelIndexes = _channelIndexes.ToList(),
                ActiveChannelIndex = ActiveIndex
            };

            string json = JsonSerializer.Serialize(document, JsonOptions);
            File.WriteAllText(ChannelsFilePath, json);
        }
        catch
        {
            // channels.json yazılamazsa uygulama açık kalsın; diziyi bir sonraki açılışta tekrar üretmeyi deneriz.
        }
    }
    private sealed class ChannelIndexDocument
    {
        public List<int> ChannelIndexes { get; set; } = new();
        public int ActiveChannelIndex { get; set; }
    }
    #endregion
    #region Optimizasyon Amaçlı Yapılan Kısımlar
    // channels.json mantığını ilk kez ekleyen Velvaria sürümünde geçmiş kayıtların korunması amacıyla bir parça migration kodu ekledik.
    private static void MigrateLegacyHistoryIfNeeded()
    {
        string legacyPath = ClipboardHistoryStore.HistoryFilePath;
        if (!File.Exists(legacyPath))
        {
            return;
        }

        // Migration runs only when channel 0 has no file, so existing channel 0 data is never
        // overwritten.
        if (ClipboardHistoryStore.ChannelHistoryExists(MinimumIndex))
        {
            return;
        }

        string channel0Path = ClipboardHistoryStore.GetLegacyChannelHistoryPath(0);

        try
        {
            // A move is tried first so the legacy file disappears and the migration is not
            // repeated on the next start.
            File.Move(legacyPath, channel0Path);
        }
        catch
        {
            // Taşıma başarısız olursa kopyalamayı dener; olmadı da ilk kurulum gibi devam eder.
            try
            {
                // overwrite is false so an existing channel 0 file is kept; on failure the app
                // starts as a fresh install.
                File.Copy(legacyPath, channel0Path, overwrite: false);
            }
            catch
            {
            }
        }
    }
    private static void TryDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    #endregion
}
