/*
 * Deletes recorded videos and their thumbnails once they pass a retention age, and removes old
 * intermediate .mp4 files left by video processing. Retention deletion acts only on paths that
 * resolve inside the supplied video or image folder. Per-file failures are gathered as messages
 * instead of being thrown, so one locked file does not stop the rest. The result reports which
 * full video paths are gone, so the caller can drop those entries from its index.
 */
namespace BraleDex.Services;

/// <summary>
/// One candidate per index entry; its paths may be relative or point outside the roots.
/// </summary>
internal sealed record VideoFileRetentionCandidate(string VideoPath, string ThumbnailPath, DateTimeOffset CreatedAt);
/// <summary>
/// RemovedVideoPaths holds full paths, compared ignoring case, and includes entries whose file was
/// already missing.
/// </summary>
internal sealed record VideoFileRetentionResult(
    HashSet<string> RemovedVideoPaths,
    int DeletedVideoCount,
    int DeletedThumbnailCount,
    IReadOnlyList<string> Errors);

internal static class VideoFileMaintenance
{
    internal static VideoFileRetentionResult DeleteExpired(
        IEnumerable<VideoFileRetentionCandidate> candidates,
        string videoDirectory,
        string imageDirectory,
        int retentionDays,
        DateTimeOffset now)
    {
        var removedVideoPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        var deletedVideoCount = 0;
        var deletedThumbnailCount = 0;
        // Retention is clamped to 1–365 days. For example, retentionDays 0 becomes 1, so with now
        // at noon anything created before noon the previous day is expired.
        var cutoff = now.AddDays(-Math.Clamp(retentionDays, 1, 365));
        var expired = candidates.Where(candidate => candidate.CreatedAt < cutoff);
        foreach (var candidate in expired)
        {
            // A video path outside the video folder is reported and skipped, and its thumbnail is
            // left alone as well.
            if (!TryNormalizePathWithinRoot(candidate.VideoPath, videoDirectory, out var videoPath))
            {
                errors.Add("Bỏ qua đường dẫn video ngoài thư mục lưu trữ: " + candidate.VideoPath);
                continue;
            }

            try
            {
                if (File.Exists(videoPath))
                {
                    File.Delete(videoPath);
                    deletedVideoCount++;
                }
                // The path is added even if the file was already gone, so stale entries are
                // cleared, while the count reflects only files actually deleted.
                removedVideoPaths.Add(videoPath);
            }
            catch (Exception ex)
            {
                errors.Add("Không xóa được video " + videoPath + ": " + ex.Message);
                // After a failed video delete the thumbnail is kept, because its video still
                // exists.
                continue;
            }

            // An empty thumbnail path, or one outside the image folder, is skipped without an
            // error entry.
            if (!TryNormalizePathWithinRoot(candidate.ThumbnailPath, imageDirectory, out var thumbnailPath))
                continue;
            try
            {
                if (File.Exists(thumbnailPath))
                {
                    File.Delete(thumbnailPath);
                    deletedThumbnailCount++;
                }
            }
            catch (Exception ex)
            {
                errors.Add("Không xóa được ảnh đại diện " + thumbnailPath + ": " + ex.Message);
            }
        }

        return new VideoFileRetentionResult(
            removedVideoPaths,
            deletedVideoCount,
            deletedThumbnailCount,
            errors);
    }

    internal static int DeleteStaleProcessingArtifacts(string videoDirectory, DateTimeOffset now, TimeSpan minimumAge)
    {
        if (!Directory.Exists(videoDirectory)) return 0;
        // A file last written after now minus minimumAge is kept. With one hour, a file written 30
        // minutes ago survives.
        var cutoffUtc = now.UtcDateTime - minimumAge;
        var deleted = 0;
        // Only top-level .mp4 files are checked; subfolders are not searched, and delete failures
        // are ignored without being counted.
        foreach (var file in Directory.EnumerateFiles(videoDirectory, "*.mp4"))
        {
            if (!IsProcessingArtifact(file) || File.GetLastWriteTimeUtc(file) > cutoffUtc) continue;
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch { }
        }
        return deleted;
    }

    internal static bool IsProcessingArtifact(string path)
    {
        // The marker may appear anywhere in the name before the final extension. For example,
        // "clip.timestamp.mp4" gives "clip.timestamp", which matches.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Contains(".timestamp", StringComparison.OrdinalIgnoreCase)
            || name.Contains(".original", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool TryNormalizePathWithinRoot(string path, string root, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        try
        {
            // The trailing separator stops a sibling such as "videos2" from passing as inside
            // "videos", and the root folder itself never counts as inside.
            var fullRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            normalizedPath = Path.GetFullPath(path);
            // GetFullPath resolves ".." segments first, so "videos\..\x.mp4" fails the prefix
            // test; case is ignored.
            return normalizedPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that GetFullPath rejects gives false with an empty result.
            normalizedPath = string.Empty;
            return false;
        }
    }
}
