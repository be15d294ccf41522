/*
 * Reports free, total and used-percentage space for the drive holding a video folder. It also
 * formats byte counts as GB text for display.
 */
namespace BraleDex.Services;

public static class DiskSpaceService
{
    public static DiskSpaceInfo GetDiskSpace(string path)
    {
        // The folder is created first if missing, so a configured path that does not exist yet
        // still resolves to its drive.
        Directory.CreateDirectory(path);
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("Không xác định được ổ đĩa lưu video.");
        }

        var drive = new DriveInfo(root);
        var total = drive.TotalSize;
        var free = drive.AvailableFreeSpace;
        var used = total - free;
        // For example, a 500 GB drive with 125 GB free has 375 GB used, giving 75. A zero-size
        // drive gives 0, and the result is clamped to 0–100.
        var percent = total <= 0 ? 0 : (int)Math.Round(used * 100d / total);
        return new DiskSpaceInfo(path, free, total, Math.Clamp(percent, 0, 100));
    }

    public static string FormatBytes(long bytes)
    {
        // Binary units are used: 1610612736 bytes shows as "1.5 GB".
        double gb = bytes / 1024d / 1024d / 1024d;
        return $"{gb:0.0} GB";
    }
}

public sealed record DiskSpaceInfo(string Path, long FreeBytes, long TotalBytes, int UsedPercent);
