/*
 * Keeps the list of recorded videos, persisted as videos.json in the settings folder, and
 * reconciles it with the files on disk on every load. Load reads the index, falling back to the
 * .bak copy when the main file cannot be parsed. It then drops invalid or duplicate entries,
 * deletes stale processing leftovers, indexes untracked .mp4 files, applies retention and sorts
 * newest first. It saves only if something changed or the index did not exist. Save writes through
 * a temp file and keeps the previous index as .bak. Folder locations are read from the shared
 * SettingsStore on each call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraleDex.Services;

public sealed class VideoStore
{
    private readonly SettingsStore _settings;
    public List<RecordedVideo> Videos { get; private set; } = [];

    public string VideoIndexPath => Path.Combine(_settings.AppDataDir, "videos.json");

    public VideoStore(SettingsStore settings) : this(settings, loadImmediately: true)
    {
    }

    /// <summary>
    /// With loadImmediately false no disk access happens, and Load must be called explicitly.
    /// </summary>
    internal VideoStore(SettingsStore settings, bool loadImmediately)
    {
        _settings = settings;
        if (loadImmediately) Load();
    }

    public void Load()
    {
        var normalized = false;
        if (File.Exists(VideoIndexPath))
        {
            try
            {
                Videos = JsonSerializer.Deserialize<List<RecordedVideo>>(File.ReadAllText(VideoIndexPath)) ?? [];
            }
            catch
            {
                // Setting normalized forces a save, which rewrites the main index from the
                // recovered list.
                Videos = LoadBackup();
                normalized = true;
            }
        }
        else
        {
            Videos = [];
        }
        var videoDirectory = Path.Combine(_settings.VideoPath, "videos");
        var imageDirectory = Path.Combine(_settings.VideoPath, "images");
        // This must run before recovery builds its set of indexed paths. For example, an entry
        // dropped for an empty Id whose file still exists is re-added by recovery under a new Id.
        normalized |= RemoveInvalidAndDuplicateEntries(videoDirectory);
        // The deletion count only acts as a change flag; the list itself is not touched here.
        normalized |= VideoFileMaintenance.DeleteStaleProcessingArtifacts(
            videoDirectory, DateTimeOffset.Now, TimeSpan.FromHours(1)) > 0;
        normalized |= RecoverUnindexedVideos(videoDirectory);
        // Recovered files take their last-write time as CreatedAt, so an old untracked file can be
        // recovered and then deleted in the same Load.
        var retentionResult = VideoFileMaintenance.DeleteExpired(
            Videos.Select(video => new VideoFileRetentionCandidate(video.Path, video.ThumbnailPath, video.CreatedAt)),
            videoDirectory,
            imageDirectory,
            _settings.GetInt("retentionDays", 30),
            DateTimeOffset.Now);
        if (retentionResult.RemovedVideoPaths.Count > 0)
        {
            // Entries are matched by full path against the removed set, ignoring case.
            Videos.RemoveAll(video =>
                TryGetFullPath(video.Path, out var fullPath)
                && retentionResult.RemovedVideoPaths.Contains(fullPath));
            normalized = true;
        }
        // Newest first, matching Add, which inserts at the front.
        Videos = [.. Videos.OrderByDescending(video => video.CreatedAt)];
        if (normalized || !File.Exists(VideoIndexPath)) Save();
    }
    public void Add(RecordedVideo video)
    {
        // The new video is placed first without re-sorting, and the whole index is rewritten.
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
        // The previous index is copied to .bak only after the new JSON is on disk, and then the
        // temp file replaces it.
        if (File.Exists(VideoIndexPath)) File.Copy(VideoIndexPath, backupPath, true);
        File.Move(tempPath, VideoIndexPath, true);
    }

    private List<RecordedVideo> LoadBackup()
    {
        var backupPath = VideoIndexPath + ".bak";
        try
        {
            // Any failure reading the backup yields an empty list instead of an exception.
            return File.Exists(backupPath)
                ? JsonSerializer.Deserialize<List<RecordedVideo>>(File.ReadAllText(backupPath)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    private bool RecoverUnindexedVideos(string videoDirectory)
    {
        if (!Directory.Exists(videoDirectory)) return false;
        // Entries whose path cannot be resolved are left out of the set.
        var indexedPaths = Videos
            .Select(video => TryGetFullPath(video.Path, out var fullPath) ? fullPath : string.Empty)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var file in Directory.EnumerateFiles(videoDirectory, "*.mp4"))
        {
            var fullPath = Path.GetFullPath(file);
            // Already indexed files, processing artifacts and zero-length files are skipped.
            if (indexedPaths.Contains(fullPath)
                || VideoFileMaintenance.IsProcessingArtifact(fullPath)
                || new FileInfo(fullPath).Length == 0)
                continue;
            // A recovered entry gets a fresh Id and its file name as Name, with no thumbnail or
            // codes and duration 0.
            Videos.Add(new RecordedVideo
            {
                Name = Path.GetFileName(fullPath),
                Path = fullPath,
                CreatedAt = File.GetLastWriteTime(fullPath)
            });
            indexedPaths.Add(fullPath);
            changed = true;
        }
        return changed;
    }

    private bool RemoveInvalidAndDuplicateEntries(string videoDirectory)
    {
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries are checked in list order, so the first with a given Id or path is kept. The Id
        // is recorded before the path is checked, so an entry removed for a bad path still claims
        // its Id. A missing file removes an entry only when its path lies inside the videos
        // folder.
        return Videos.RemoveAll(video => string.IsNullOrWhiteSpace(video.Id)
            || !seenIds.Add(video.Id)
            || !TryGetFullPath(video.Path, out var fullPath)
            || !seenPaths.Add(fullPath)
            || VideoFileMaintenance.IsProcessingArtifact(fullPath)
            || (VideoFileMaintenance.TryNormalizePathWithinRoot(fullPath, videoDirectory, out _) && !File.Exists(fullPath))) > 0;
    }

    /// <summary>
    /// Reports false, with an empty result, for blank paths and for paths GetFullPath rejects.
    /// </summary>
    private static bool TryGetFullPath(string path, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            fullPath = Path.GetFullPath(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
public sealed class RecordedVideo
{
    /// <summary>
    /// A new 32-digit hex Id is assigned when none is given; JSON with "id": null leaves Id null,
    /// and Load then removes that entry.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("thumbnailPath")] public string ThumbnailPath { get; set; } = "";
    /// <summary>
    /// Defaults to the current local time when the JSON has no createdAt.
    /// </summary>
    [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("durationSeconds")] public int DurationSeconds { get; set; }
    [JsonPropertyName("codes")] public List<string> Codes { get; set; } = [];
    /// <summary>
    /// Shows time, then day/month/year, name and duration in seconds, separated by two spaces.
    /// </summary>
    public override string ToString() => $"{CreatedAt:HH:mm dd/MM/yyyy}  {Name}  ({DurationSeconds}s)";
}
