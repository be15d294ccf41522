/*
 * Keeps the list of recorded videos in videos.json under the app data folder, newest first.
 * Loading tries the index, then its .bak copy. It then adds every non-empty mp4 in the videos
 * folder that no entry points to, and saves again when anything was recovered or the index was
 * missing. Save writes a temp file, copies the current index to .bak, and only then replaces the
 * index, so a crash part-way leaves a readable file behind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleDex.Services;

public sealed class VideoStore
{
    private readonly SettingsStore _settings;
    public List<RecordedVideo> Videos { get; private set; } = [];
    public string VideoIndexPath => Path.Combine(_settings.AppDataDir, "videos.json");

    public VideoStore(SettingsStore settings)
    {
        _settings = settings;
        Load();
    }

    public void Load()
    {
        var recoveredBackup = false;
        if (!File.Exists(VideoIndexPath))
        {
            Videos = [];
        }
        else
        {
            try
            {
                Videos = JsonSerializer.Deserialize<List<RecordedVideo>>(File.ReadAllText(VideoIndexPath)) ?? [];
            }
            catch
            {
                // videos.json can be missing or momentarily empty during an abrupt close.
                // Prefer the backup written by Save(), then keep the walker below as a final recovery step.
                Videos = LoadBackup();
                recoveredBackup = true;
            }
        }

        recoveredBackup |= RecoverUnindexedVideos();
        // The list is sorted newest first after recovery, because recovered files are appended at
        // the end.
        Videos = Videos.OrderByDescending(video => video.CreatedAt).ToList();
        // A missing index is written out even when the list is empty, so later loads take the
        // normal path.
        if (recoveredBackup || !File.Exists(VideoIndexPath))
            Save();
    }

    public void Add(RecordedVideo video)
    {
        // Inserting at the front keeps a just-recorded video first without re-sorting.
        Videos.Insert(0, video);
        Save();
    }

    public void Save()
    {
        Directory.CreateDirectory(_settings.AppDataDir);
        var json = JsonSerializer.Serialize(Videos, new JsonSerializerOptions { WriteIndented = true });
        var tempPath = VideoIndexPath + ".tmp";
        var backupPath = VideoIndexPath + ".bak";

        File.WriteAllText(tempPath, json);
        if (File.Exists(VideoIndexPath))
            File.Copy(VideoIndexPath, backupPath, overwrite: true);

        File.Move(tempPath, VideoIndexPath, overwrite: true);
    }

    private List<RecordedVideo> LoadBackup()
    {
        var backupPath = VideoIndexPath + ".bak";
        try
        {
            return File.Exists(backupPath)
                ? JsonSerializer.Deserialize<List<RecordedVideo>>(File.ReadAllText(backupPath)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    private bool RecoverUnindexedVideos()
    {
        var videosDir = Path.Combine(_settings.VideoPath, "videos");
        if (!Directory.Exists(videosDir))
            return false;

        // Entries are compared as full paths ignoring case, so a relative or differently cased
        // path still matches its file.
        var known = Videos.Where(video => !string.IsNullOrWhiteSpace(video.Path))
            .Select(video => Path.GetFullPath(video.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var file in Directory.EnumerateFiles(videosDir, "*.mp4"))
        {
            var fullPath = Path.GetFullPath(file);
            // Zero-length files are never indexed.
            if (known.Contains(fullPath) || new FileInfo(fullPath).Length == 0)
                continue;

            // A recovered entry gets only a name, a path and the file's creation time; its
            // duration stays 0 and its codes stay empty.
            Videos.Add(new RecordedVideo
            {
                Name = Path.GetFileName(fullPath),
                Path = fullPath,
                CreatedAt = File.GetCreationTime(fullPath)
            });
            known.Add(fullPath);
            changed = true;
        }

        return changed;
    }
}

public sealed class RecordedVideo
{
    /// <summary>
    /// Each new instance gets a fresh dashless GUID. An entry read from JSON without an id keeps a
    /// newly generated one, which changes on every load until the list is saved.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("thumbnailPath")] public string ThumbnailPath { get; set; } = "";
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("durationSeconds")] public int DurationSeconds { get; set; }
    [JsonPropertyName("codes")] public List<string> Codes { get; set; } = [];

    /// <summary>
    /// Formats as hour:minute, then day/month/year, the name and the duration in seconds, with two
    /// spaces between the parts.
    /// </summary>
    public override string ToString() => $"{CreatedAt:HH:mm dd/MM/yyyy}  {Name}  ({DurationSeconds}s)";
}
