/*
 * Keeps the application's settings as a mutable JSON object backed by settings.json in a per-user
 * application-data folder, with typed getters that return a caller-supplied fallback when a key is
 * absent. Construction creates the folder and loads the file. A missing file is replaced by the
 * defaults and written at once. An existing file that cannot be parsed is replaced by the defaults
 * in memory only. When the file exists, missing keys are filled from the defaults and the video
 * root is normalized and created with its images and videos subfolders. Setters change memory
 * only, so callers must call Save to persist, except ClearAuth, which saves itself.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraleDex.Services;

public sealed class SettingsStore
{
    /// <summary>
    /// Load replaces this object wholesale, so a reference taken before a reload still points at
    /// the old object.
    /// </summary>
    public JsonObject Data { get; private set; } = new JsonObject();
    public string AppDataDir { get; }
    /// <summary>
    /// Both paths are recomputed from AppDataDir on each access; ActivityPath is exposed here but
    /// not read or written by this class.
    /// </summary>
    public string SettingsPath => Path.Combine(AppDataDir, "settings.json");
    public string ActivityPath => Path.Combine(AppDataDir, "activities.json");

    public SettingsStore()
    {
        // The folder sits under the roaming application-data folder; CreateDirectory does nothing
        // if it already exists.
        AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxroVex");
        Directory.CreateDirectory(AppDataDir);
        Load();
    }

    public void Load()
    {
        // First run writes the defaults straight to disk and returns before EnsureDefaults, so the
        // video folders are not created on this path.
        if (!File.Exists(SettingsPath))
        {
            Data = Defaults();
            Save();
            return;
        }

        try
        {
            // A file holding JSON null gives a null node and falls back to the defaults; a
            // non-object root such as an array makes AsObject throw and lands in the catch.
            Data = JsonNode.Parse(File.ReadAllText(SettingsPath))?.AsObject() ?? Defaults();
        }
        catch
        {
            Data = Defaults();
        }
        // Adds only keys the loaded object lacks, leaving values already stored untouched.
        EnsureDefaults();
    }
    public void Save()
    {
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(SettingsPath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// An absent key and an explicit JSON null both return the fallback.
    /// </summary>
    public string GetString(string key, string fallback = "") => Data.TryGetPropertyValue(key, out var node) && node is not null ? node.GetValue<string>() ?? fallback : fallback;

    public void SetString(string key, string value) => Data[key] = value;
    public int GetInt(string key, int fallback)
    {
        try
        {
            // A stored value of the wrong JSON kind, such as the string "30", makes GetValue
            // throw, and the fallback is returned instead.
            return Data.TryGetPropertyValue(key, out var node) && node is not null ? node.GetValue<int>() : fallback;
        }
        catch
        {
            return fallback;
        }
    }
    public double GetDouble(string key, double fallback)
    {
        try
        {
            return Data.TryGetPropertyValue(key, out var node) && node is not null ? node.GetValue<double>() : fallback;
        }
        catch
        {
            return fallback;
        }
    }
    public bool GetBool(string key, bool fallback = false)
    {
        try
        {
            return Data.TryGetPropertyValue(key, out var node) && node is not null ? node.GetValue<bool>() : fallback;
        }
        catch
        {
            return fallback;
        }
    }
    public void SetNumber(string key, int value) => Data[key] = value;
    public void SetNumber(string key, double value) => Data[key] = value;
    public void SetBool(string key, bool value) => Data[key] = value;
    public void SetNode(string key, JsonNode? value) => Data[key] = value;

    /// <summary>
    /// Trailing slashes are stripped, so a stored value ending in "/api/" is returned ending in
    /// "/api".
    /// </summary>
    public string ApiBaseUrl => GetString("apiBaseUrl", "https://api.example/api").TrimEnd('/');
    public string VideoPath
    {
        // The getter returns the stored string as is; only the setter normalizes it.
        get => GetString("videoPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex"));
        set => SetString("videoPath", NormalizeVideoRootPath(value));
    }
    public string AuthToken
    {
        get => GetString("authToken");
        set => SetString("authToken", value);
    }
    /// <summary>
    /// Nulls the token, the selected key and both fetch timestamps, resets the cached licenses to
    /// an empty array, then saves; the contact cache, lastContactFetch and rememberedEmail are
    /// kept.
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
    /// A new object is built on every call, because a JsonNode can belong to only one parent.
    /// </summary>
    private static JsonObject Defaults() => new()
    {
        ["apiBaseUrl"] = "https://api.example/api",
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
        ["showVideoTimestamp"] = false,
        ["retentionDays"] = 30,
        ["language"] = "vi"
    };

    private void EnsureDefaults()
    {
        foreach (var item in Defaults())
            if (!Data.ContainsKey(item.Key)) Data[item.Key] = item.Value?.DeepClone();

        var oldVideoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ElraFen");
        var expectedVideoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex");
        // A root that still matches the older default folder under My Videos, compared ignoring
        // case, is switched to the current default.
        if (string.Equals(VideoPath, oldVideoPath, StringComparison.OrdinalIgnoreCase))
            VideoPath = expectedVideoPath;
        // This goes through the setter, so a stored root that ends in a "videos" folder is
        // rewritten to that folder's parent.
        VideoPath = NormalizeVideoRootPath(VideoPath);
        Directory.CreateDirectory(VideoPath);
        Directory.CreateDirectory(Path.Combine(VideoPath, "images"));
        Directory.CreateDirectory(Path.Combine(VideoPath, "videos"));
    }

    private static string NormalizeVideoRootPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Ixrovex");

        // For example, "D:\Rec\videos\" trims to "D:\Rec\videos", whose last segment is "videos",
        // so "D:\Rec" is returned. "D:\Rec" comes back unchanged. If GetDirectoryName returns
        // null, the trimmed value is kept.
        var trimmed = value.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(trimmed), "videos", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(trimmed) ?? trimmed
            : trimmed;
    }
}
