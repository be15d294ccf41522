/*
 * Keeps application settings as one mutable JsonObject, stored as settings.json in an IxroVex
 * folder under the roaming ApplicationData directory. The constructor creates that folder and
 * loads at once. If the file is missing, defaults are written to disk. If the file is unreadable
 * or unparsable, Load falls back to defaults in memory and leaves the file alone. Typed getters
 * and setters work only on Data in memory, so nothing is persisted until Save runs; ClearAuth
 * calls Save itself. Loading a file also adds any missing keys and normalizes the video root
 * folder, creating its images and videos subfolders.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraleDex.Services;

public sealed class SettingsStore
{
    public JsonObject Data { get; private set; } = new();
    public string AppDataDir { get; }
    public string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    public string ActivityPath => Path.Combine(AppDataDir, "activities.json");

    public SettingsStore()
    {
        AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxroVex");
        Directory.CreateDirectory(AppDataDir);
        Load();
    }

    public void Load()
    {
        if (!File.Exists(SettingsPath))
        {
            Data = Defaults();
            Save();
            return;
        }

        try
        {
            // A JSON null literal parses to null and falls back to defaults. A non-object root,
            // such as an array, makes AsObject throw, and the catch below handles it.
            Data = JsonNode.Parse(File.ReadAllText(SettingsPath))?.AsObject() ?? Defaults();
        }
        catch
        {
            Data = Defaults();
        }

        // Runs only when a file was read, so a file missing some keys gains the default values for
        // them.
        EnsureDefaults();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(SettingsPath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A key stored as JSON null yields a null node, so after ClearAuth, GetString("authToken")
    /// returns the fallback "".
    /// </summary>
    public string GetString(string key, string fallback = "") =>
        Data.TryGetPropertyValue(key, out var node) && node is not null
            ? node.GetValue<string>() ?? fallback
            : fallback;

    public void SetString(string key, string value) => Data[key] = value;

    /// <summary>
    /// A value of the wrong JSON type, or a fractional number, makes GetValue throw; the catch then
    /// returns the fallback instead.
    /// </summary>
    public int GetInt(string key, int fallback)
    {
        try { return Data.TryGetPropertyValue(key, out var n) && n is not null ? n.GetValue<int>() : fallback; }
        catch { return fallback; }
    }

    public double GetDouble(string key, double fallback)
    {
        try { return Data.TryGetPropertyValue(key, out var n) && n is not null ? n.GetValue<double>() : fallback; }
        catch { return fallback; }
    }

    public bool GetBool(string key, bool fallback)
    {
        try { return Data.TryGetPropertyValue(key, out var n) && n is not null ? n.GetValue<bool>() : fallback; }
        catch { return fallback; }
    }

    public void SetNumber(string key, int value) => Data[key] = value;
    public void SetNumber(string key, double value) => Data[key] = value;

    public void SetBool(string key, bool value) => Data[key] = value;

    public void SetNode(string key, JsonNode? value) => Data[key] = value;

    public string ApiBaseUrl => GetString("apiBaseUrl", "https://service.example/api").TrimEnd('/');
    public string VideoPath
    {
        get => GetString("videoPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex"));
        // Storing "D:\Rec\videos" saves "D:\Rec", because the setter normalizes the value first.
        set => SetString("videoPath", NormalizeVideoRootPath(value));
    }
    public string AuthToken
    {
        get => GetString("authToken", "");
        set => SetString("authToken", value);
    }

    /// <summary>
    /// Writing null through SetString and SetNode stores a JSON null and keeps each key present, so
    /// EnsureDefaults will not refill it. cachedLicensesData goes back to the empty array it has by
    /// default.
    /// </summary>
    public void ClearAuth()
    {
        SetString("authToken", null!);
        SetString("selectedLicenseKey", null!);
        SetNode("cachedMemberData", null);
        SetNode("cachedLicenseData", null);
        SetNode("cachedLicensesData", new JsonArray());
        SetString("lastLicenseCheck", null!);
        SetString("lastMemberInfoFetch", null!);
        Save();
    }

    /// <summary>
    /// Builds a new object on every call, so callers can change the result without touching later
    /// default sets.
    /// </summary>
    private static JsonObject Defaults() => new()
    {
        ["apiBaseUrl"] = "https://service.example/api",
        ["authToken"] = null,
        ["selectedLicenseKey"] = null,
        ["cachedMemberData"] = null,
        ["cachedLicenseData"] = null,
        ["cachedLicensesData"] = new JsonArray(),
        ["cachedContactData"] = null,
        ["lastLicenseCheck"] = null,
        ["lastMemberInfoFetch"] = null,
        ["lastContactFetch"] = null,
        ["rememberedEmail"] = null,
        ["videoPath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex"),
        ["videoQuality"] = 720,
        ["imageQuality"] = 0.9,
        ["videoFormat"] = "mp4",
        ["videoBitrate"] = 50,
        ["hotkeyStart"] = " ",
        ["hotkeyStop"] = "Enter",
        ["autoRecordOnScan"] = false,
        ["startByButton"] = true,
        ["startByHotkey"] = true,
        ["retentionDays"] = 30,
        ["language"] = "vi"
    };

    private void EnsureDefaults()
    {
        foreach (var pair in Defaults())
        {
            // Keys that are present are kept even when their value is null. DeepClone is needed
            // because each default node already belongs to the object that Defaults returned.
            if (!Data.ContainsKey(pair.Key))
                Data[pair.Key] = pair.Value?.DeepClone();
        }

        var legacyVideoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CameraVIP");
        var newVideoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex");
        // The path comparison ignores case, so a stored MyVideos\CameraVIP in any casing is moved
        // to MyVideos\Ixrovex.
        if (string.Equals(VideoPath, legacyVideoPath, StringComparison.OrdinalIgnoreCase))
            VideoPath = newVideoPath;

        VideoPath = NormalizeVideoRootPath(VideoPath);
        Directory.CreateDirectory(VideoPath);
        Directory.CreateDirectory(Path.Combine(VideoPath, "images"));
        Directory.CreateDirectory(Path.Combine(VideoPath, "videos"));
    }

    /// <summary>
    /// Worked example: "D:\Rec\videos\" is trimmed to "D:\Rec\videos"; its last segment is
    /// "videos", so the method returns "D:\Rec". A blank or whitespace-only value returns
    /// MyVideos\Ixrovex instead.
    /// </summary>
    private static string NormalizeVideoRootPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex");

        var trimmed = value.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(trimmed), "videos", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(trimmed) ?? trimmed
            : trimmed;
    }
}
