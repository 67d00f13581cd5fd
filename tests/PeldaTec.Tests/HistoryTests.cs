using System.Text.Json;

namespace PeldaTec.Tests;

public class HistoryTests
{
    private static ClipboardHistory CopyInto(ClipboardHistory history, Action copy)
    {
        copy();
        history.TryAddFromClipboard();
        return history;
    }

    [Fact]
    public void Capture_TextFilesAndImage_WithTheirDisplayText()
    {
        using var program = new ProgramHarness();
        string folder = Path.Combine(program.DataDirectory, "files");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "a.txt"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(folder, "b.txt"), new byte[536]);
        var history = new ClipboardHistory();

        CopyInto(history, () => ProgramHarness.CopyText("  first line\r\nsecond  "));
        Assert.Equal("first line\nsecond", history.CurrentClipboardItem.DisplayTitle);

        CopyInto(history, () => ProgramHarness.CopyFiles(Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.txt")));
        Assert.Equal("2 files: a.txt, b.txt", history.CurrentClipboardItem.DisplayTitle);
        Assert.Equal("1.5 KB", history.CurrentClipboardItem.DisplaySubtitle);

        CopyInto(history, () => ProgramHarness.CopyImage(Color.Red, 96, 24));
        ClipboardItem image = history.CurrentClipboardItem;
        Assert.Equal("Image", image.DisplayTitle);
        Assert.StartsWith("96 × 24 · ", image.DisplaySubtitle);
        Assert.Equal(new Size(48, 12), image.PreviewImage!.Size);
        Assert.Equal(3, history.Count);
    }

    [Fact]
    public void Add_SkipsACopyOfTheNewest_AndTheLimitDropsTheOldestWithItsFile()
    {
        using var program = new ProgramHarness();
        var history = new ClipboardHistory();
        history.SetMaximumHistoryCount(2);

        CopyInto(history, () => ProgramHarness.CopyText("one"));
        Guid oldest = history.CurrentClipboardItem.Id;
        CopyInto(history, () => ProgramHarness.CopyText("two"));
        ProgramHarness.CopyText("two");
        Assert.False(history.TryAddFromClipboard());
        Assert.Equal(2, history.Count);
        Assert.True(File.Exists(ClipboardHistoryStore.GetItemPath(0, oldest)));

        CopyInto(history, () => ProgramHarness.CopyText("three"));
        Assert.Equal(new[] { "three", "two" }, history.GetItems().Select(item => item.DataText));
        Assert.False(File.Exists(ClipboardHistoryStore.GetItemPath(0, oldest)));
    }

    [Fact]
    public void SaveAndRestore_KeepsOrderAndTheImage()
    {
        using var program = new ProgramHarness();
        var history = new ClipboardHistory { ChannelIndex = 0 };
        CopyInto(history, () => ProgramHarness.CopyText("text"));
        CopyInto(history, () => ProgramHarness.CopyFiles("/tmp/some file.txt"));
        CopyInto(history, () => ProgramHarness.CopyImage(Color.Blue, 10, 20));

        var restored = new ClipboardHistory { ChannelIndex = 0 };
        restored.LoadFromStore();

        Assert.Equal(
            history.GetItems().Select(item => (item.Id, item.DisplayTitle)),
            restored.GetItems().Select(item => (item.Id, item.DisplayTitle)));
        ClipboardItem image = restored.GetItems()[0];
        Assert.StartsWith("10 × 20 · ", image.DisplaySubtitle);
        Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)image.PreviewImage!).GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void LegacyHistoryFiles_AreMigratedIntoIndexAndItems()
    {
        using var program = new ProgramHarness();
        Directory.CreateDirectory(ClipboardHistoryStore.HistoryDirectory);
        string Legacy(params string[] texts) => JsonSerializer.Serialize(new
        {
            Items = texts.Select(text => new
            {
                DataText = text,
                Formats = new[] { new { FormatId = 13, DataBase64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(text)) } }
            })
        });
        File.WriteAllText(ClipboardHistoryStore.HistoryFilePath, Legacy("newest", "older"));
        File.WriteAllText(ClipboardHistoryStore.GetLegacyChannelHistoryPath(3), Legacy("channel three"));

        var channels = new ClipboardChannels();
        var settings = new AppSettings();
        channels.Load(settings);
        var history = new ClipboardHistory();
        channels.LoadActiveHistory(history);

        Assert.Equal(new[] { 0, 3 }, channels.Indexes);
        Assert.Equal(new[] { "newest", "older" }, history.GetItems().Select(item => item.DataText));
        Assert.True(File.Exists(ClipboardHistoryStore.GetChannelIndexPath(0)));
        Assert.False(File.Exists(ClipboardHistoryStore.HistoryFilePath));

        channels.SwitchTo(3, history, settings);
        Assert.Equal("channel three", history.CurrentClipboardItem.DataText);
        Assert.True(File.Exists(ClipboardHistoryStore.GetLegacyChannelHistoryPath(3) + ".migrated"));
    }

    [Fact]
    public void Restore_SkipsACorruptItem_AndACorruptIndexLeavesTheHistory()
    {
        using var program = new ProgramHarness();
        var history = new ClipboardHistory();
        CopyInto(history, () => ProgramHarness.CopyText("kept"));
        CopyInto(history, () => ProgramHarness.CopyText("broken"));
        File.WriteAllText(ClipboardHistoryStore.GetItemPath(0, history.CurrentClipboardItem.Id), "{ broken");

        var restored = new ClipboardHistory();
        restored.LoadFromStore();
        Assert.Equal(new[] { "kept" }, restored.GetItems().Select(item => item.DataText));

        File.WriteAllText(ClipboardHistoryStore.GetChannelIndexPath(0), "not json");
        restored.LoadFromStore();
        Assert.Equal(1, restored.Count);
    }

    [Fact]
    public void WriteBack_PutsEveryFormatBack_ARegisteredOneByItsName()
    {
        using var program = new ProgramHarness();
        uint registered = ClipboardNative.RegisterClipboardFormat("PeldaTec Test Format");
        Assert.Equal(registered, ClipboardNative.RegisterClipboardFormat("peldatec test FORMAT"));
        var item = new ClipboardItem();
        item.Formats.Add(new ClipboardFormatPayload { FormatId = ClipboardNative.CF_UNICODETEXT, Data = System.Text.Encoding.Unicode.GetBytes("back\0") });
        // A stale id from another session: the name decides which format it is now.
        item.Formats.Add(new ClipboardFormatPayload { FormatId = 0xC0FF, FormatName = "PeldaTec Test Format", Data = new byte[] { 1, 2, 3 } });
        var history = new ClipboardHistory();
        history.ReplaceItems(new[] { item });

        history.UpdateClipboard();

        Assert.Equal("back", ProgramHarness.ReadClipboardText());
        Assert.Equal(new byte[] { 1, 2, 3 }, ProgramHarness.ReadClipboard(registered));
        Assert.Null(ProgramHarness.ReadClipboard(0xC0FF));
    }

    [Fact]
    public void RemoveItemsOlderThanDays_DropsOnlyExpiredItems()
    {
        using var program = new ProgramHarness();
        var history = new ClipboardHistory();
        CopyInto(history, () => ProgramHarness.CopyText("old"));
        CopyInto(history, () => ProgramHarness.CopyText("new"));
        history.GetItems()[1].CapturedAt = DateTime.Now.AddDays(-3);

        Assert.False(history.RemoveItemsOlderThanDays(0));
        Assert.False(history.RemoveItemsOlderThanDays(4));
        Assert.True(history.RemoveItemsOlderThanDays(2));
        Assert.Equal(new[] { "new" }, history.GetItems().Select(item => item.DataText));
    }

    [Fact]
    public void Program_RecordsWithoutPreviewWhenSuppressed()
    {
        using var program = new ProgramHarness(settings => settings.DoesSuppressClipboardPreviewOnCopy = true);
        FormHiddenClipboard form = program.Start();

        ProgramHarness.CopyText("recorded quietly");
        Assert.True(ProgramHarness.PumpUntil(() => form.History.Count == 1));
        ProgramHarness.Pump(100);
        Assert.False(form.Visible);
        Assert.True(File.Exists(ClipboardHistoryStore.GetItemPath(0, form.History.CurrentClipboardItem.Id)));
    }
}
