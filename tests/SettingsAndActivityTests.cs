/*
 * Tests SettingsStore and ActivityStore inside a TempHome. Every new SettingsStore or
 * ActivityStore reloads from disk, so assertions on a fresh instance check what was actually
 * written.
 */
using System.Text.Json.Nodes;
using BraleDex.Services;
using Xunit;

namespace BraleDex.Tests;

public class SettingsAndActivityTests
{
    [Fact]
    public void FirstRunWritesDefaultsAndCreatesVideoFolders()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();

        // The first load writes the defaults to disk.
        var saved = JsonNode.Parse(File.ReadAllText(settings.SettingsPath))!.AsObject();
        Assert.Equal(720, saved["videoQuality"]!.GetValue<int>());
        Assert.Equal("vi", saved["language"]!.GetValue<string>());
        Assert.Equal(home.DefaultVideoRoot, settings.VideoPath);
        // The folders are made on load, so a second load finds them.
        new SettingsStore();
        Assert.True(Directory.Exists(Path.Combine(home.DefaultVideoRoot, "videos")));
        Assert.True(Directory.Exists(Path.Combine(home.DefaultVideoRoot, "images")));
    }

    [Fact]
    public void BrokenOrPartialFilesFallBackToDefaultsKeepingStoredValues()
    {
        using var home = new TempHome();
        Directory.CreateDirectory(home.AppData);
        var path = Path.Combine(home.AppData, "settings.json");

        File.WriteAllText(path, "{ not json");
        // An unparseable file is treated as absent, so the default of 30 comes back.
        Assert.Equal(30, new SettingsStore().GetInt("retentionDays", 0));

        File.WriteAllText(path, """{ "retentionDays": 7, "authToken": null, "videoQuality": "1080" }""");
        var settings = new SettingsStore();
        Assert.Equal(7, settings.GetInt("retentionDays", 0));
        // A stored null keeps its key, but AuthToken reads it as "".
        Assert.True(settings.Data.ContainsKey("authToken"));
        Assert.Equal("", settings.AuthToken);
        // A value of the wrong JSON type reads as the fallback.
        Assert.Equal(480, settings.GetInt("videoQuality", 480));
        // startByButton is missing from the file, yet true comes back although the fallback passed
        // is false, so the store's defaults filled it in on load.
        Assert.True(settings.GetBool("startByButton", false));
    }

    [Fact]
    public void VideoPathMovesLegacyFolderAndDropsVideosSubfolder()
    {
        using var home = new TempHome();
        Directory.CreateDirectory(home.AppData);
        // A saved path in this legacy location is replaced on load by the default video root.
        var legacy = Path.Combine(home.Root, "Videos", "ElraFen");
        File.WriteAllText(Path.Combine(home.AppData, "settings.json"), new JsonObject { ["videoPath"] = legacy }.ToJsonString());

        var settings = new SettingsStore();
        Assert.Equal(home.DefaultVideoRoot, settings.VideoPath);

        var chosen = Path.Combine(home.Root, "Rec");
        // A trailing videos segment and separator are stripped, so the root is stored; a blank
        // value resets to the default.
        settings.VideoPath = Path.Combine(chosen, "videos") + Path.DirectorySeparatorChar;
        Assert.Equal(chosen, settings.VideoPath);
        settings.VideoPath = "  ";
        Assert.Equal(home.DefaultVideoRoot, settings.VideoPath);
    }

    [Fact]
    public void ClearAuthForgetsMemberAndLicenseButKeepsEmail()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();
        settings.AuthToken = "tok";
        settings.SetString("selectedLicenseKey", "KEY-1");
        settings.SetString("rememberedEmail", "a@b.example");
        settings.SetNode("cachedLicensesData", new JsonArray(new JsonObject { ["license_key"] = "KEY-1" }));

        // ClearAuth empties the token, the selected key and the licence list, but keeps the
        // remembered email.
        settings.ClearAuth();

        var reloaded = new SettingsStore();
        Assert.Equal("", reloaded.AuthToken);
        Assert.Equal("", reloaded.GetString("selectedLicenseKey"));
        Assert.Empty(Assert.IsType<JsonArray>(reloaded.Data["cachedLicensesData"]));
        Assert.Equal("a@b.example", reloaded.GetString("rememberedEmail"));
    }

    [Fact]
    public void ActivityLogKeepsNewestFiftyFirstAcrossReload()
    {
        using var home = new TempHome();
        var settings = new SettingsStore();
        var log = new ActivityStore(settings);
        // Of 55 entries, the oldest five (0 to 4) are dropped, and code 54 comes first.
        for (var i = 0; i < 55; i++) log.Add("scan", "code " + i);

        Assert.Equal(50, log.Entries.Count);
        Assert.Equal("code 54", log.Entries[0].Message);

        // A file written out of order is read back newest first.
        var old = new ActivityEntry { Type = "app", Message = "old", Timestamp = DateTimeOffset.Now.AddDays(-1) };
        var recent = new ActivityEntry { Type = "app", Message = "recent", Timestamp = DateTimeOffset.Now };
        // The file lists the older entry first, and loading re-sorts by timestamp.
        File.WriteAllText(settings.ActivityPath, System.Text.Json.JsonSerializer.Serialize(new[] { old, recent }));
        var reloaded = new ActivityStore(settings);
        Assert.Equal(["recent", "old"], reloaded.Entries.Select(e => e.Message));

        File.WriteAllText(settings.ActivityPath, "[broken");
        // A broken file loads as an empty log instead of throwing.
        Assert.Empty(new ActivityStore(settings).Entries);
    }
}
