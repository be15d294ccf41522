/*
 * Tests what VideoStore does on load, including index cleanup, recovery of files missing from the
 * index, artifact removal, retention and backup. It also tests DiskSpaceService. Mp4 writes a
 * three-byte file, because the empty.mp4 case shows that empty files are not listed, and it can
 * back-date the write time. WriteIndex writes videos.json straight into the app data folder.
 */
using System.Text.Json;
using BraleDex.Services;
using Xunit;

namespace BraleDex.Tests;

public class VideoLibraryTests
{
    private static string Mp4(string folder, string name, DateTime? written = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, [1, 2, 3]);
        if (written is not null) File.SetLastWriteTime(path, written.Value);
        return path;
    }

    private static void WriteIndex(SettingsStore settings, params RecordedVideo[] videos) =>
        File.WriteAllText(Path.Combine(settings.AppDataDir, "videos.json"), JsonSerializer.Serialize(videos));

    [Fact]
    public void LoadCleansIndexAndRecoversUnindexedVideos()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();
        var videos = Path.Combine(settings.VideoPath, "videos");
        var kept = Mp4(videos, "A1.mp4");
        var recovered = Mp4(videos, "B2.mp4", DateTime.Now.AddMinutes(-5));
        File.WriteAllBytes(Path.Combine(videos, "empty.mp4"), []);
        // The two-hour-old .timestamp.mp4 is deleted, while a fresh .original.mp4 survives.
        // Neither is listed as a video.
        var staleArtifact = Mp4(videos, "C3.timestamp.mp4", DateTime.Now.AddHours(-2));
        var freshArtifact = Mp4(videos, "D4.original.mp4");
        var outside = Path.Combine(home.Root, "elsewhere", "gone.mp4");
        // The duplicate id and the duplicate path are dropped, and so is the missing file inside
        // the video folder. The entry outside that folder stays even though its file does not
        // exist. B2 then comes back from disk because its indexed entry was dropped.
        WriteIndex(settings,
            new RecordedVideo { Id = "1", Name = "A1.mp4", Path = kept },
            new RecordedVideo { Id = "1", Name = "dup id", Path = recovered },
            new RecordedVideo { Id = "2", Name = "dup path", Path = kept },
            new RecordedVideo { Id = "3", Name = "missing", Path = Path.Combine(videos, "missing.mp4") },
            new RecordedVideo { Id = "4", Name = "outside", Path = outside, CreatedAt = DateTimeOffset.Now.AddHours(-1) });

        var store = new VideoStore(settings);

        Assert.Equal(["A1.mp4", "B2.mp4", "outside"], store.Videos.Select(v => v.Name));
        Assert.False(File.Exists(staleArtifact));
        Assert.True(File.Exists(freshArtifact));
        var index = JsonSerializer.Deserialize<List<RecordedVideo>>(File.ReadAllText(store.VideoIndexPath))!;
        // The cleaned index is written back with its three entries.
        Assert.Equal(3, index.Count);
    }

    [Fact]
    public void RetentionDeletesExpiredFilesOnlyInsideTheVideoFolder()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();
        // With 7 days, the 8-day-old video and its thumbnail are deleted and the 6-day-old one
        // stays. The 30-day-old file outside the video folder is neither deleted nor unlisted.
        settings.SetNumber("retentionDays", 7);
        var videos = Path.Combine(settings.VideoPath, "videos");
        var images = Path.Combine(settings.VideoPath, "images");
        var old = Mp4(videos, "old.mp4");
        var thumb = Mp4(images, "old.jpg");
        var fresh = Mp4(videos, "fresh.mp4");
        var outside = Mp4(Path.Combine(home.Root, "other"), "keep.mp4");
        WriteIndex(settings,
            new RecordedVideo { Name = "old", Path = old, ThumbnailPath = thumb, CreatedAt = DateTimeOffset.Now.AddDays(-8) },
            new RecordedVideo { Name = "fresh", Path = fresh, CreatedAt = DateTimeOffset.Now.AddDays(-6) },
            new RecordedVideo { Name = "outside", Path = outside, CreatedAt = DateTimeOffset.Now.AddDays(-30) });

        var store = new VideoStore(settings);

        Assert.False(File.Exists(old));
        Assert.False(File.Exists(thumb));
        Assert.True(File.Exists(fresh));
        Assert.True(File.Exists(outside));
        Assert.Equal(["fresh", "outside"], store.Videos.Select(v => v.Name));
    }

    [Fact]
    public void BrokenIndexFallsBackToBackupAndNewVideosGoFirst()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();
        var first = Mp4(Path.Combine(settings.VideoPath, "videos"), "first.mp4");
        var store = new VideoStore(settings);
        // Clearing first drops whatever the load picked up, so the saved index holds only this
        // entry.
        store.Videos.Clear();
        store.Add(new RecordedVideo { Name = "first", Path = first });
        store.Save(); // the index is copied to .bak before each write
        // With the main index broken, loading falls back to the .bak copy.
        File.WriteAllText(store.VideoIndexPath, "{ broken");

        var reloaded = new VideoStore(settings);
        Assert.Equal(["first"], reloaded.Videos.Select(v => v.Name));
        // Add inserts at the front, and a path that is already listed is accepted.
        reloaded.Add(new RecordedVideo { Name = "second", Path = first });
        Assert.Equal("second", reloaded.Videos[0].Name);
    }

    [Fact]
    public void DiskSpaceReportsTheDriveOfTheVideoFolder()
    {
        using var home = new TempHome();
        var folder = Path.Combine(home.Root, "not", "yet");
        // The folder does not exist yet; GetDiskSpace creates it before reading the drive.
        var info = DiskSpaceService.GetDiskSpace(folder);

        Assert.True(Directory.Exists(folder));
        Assert.InRange(info.FreeBytes, 1, info.TotalBytes);
        // UsedPercent is used space over total, times 100, rounded to the nearest whole number.
        Assert.Equal((int)Math.Round((info.TotalBytes - info.FreeBytes) * 100d / info.TotalBytes), info.UsedPercent);
        // 1610612736 bytes is 1.5 × 1024³, so GB here means units of 1024³. The expected text
        // formats 1.5 in the current culture so that the decimal separator matches.
        Assert.Equal($"{1.5:0.0} GB", DiskSpaceService.FormatBytes(1610612736));
    }
}
