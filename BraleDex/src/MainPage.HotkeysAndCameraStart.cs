/*
 * Hosts the main page's hotkey table, a limit on concurrent thumbnail loads, cleanup for a
 * recording, and camera startup. StartCameraAsync lists the camera source groups that offer a
 * color stream, fills CameraSelect with them and starts preview on the first one. If startup
 * fails, it calls CleanupFailedCameraStartAsync and shows a status message. DisposeRecordingAsync
 * finishes any active recording, deletes its output file if the file is still empty, and clears
 * both fields. The _cameraReady and _cameraStarting flags stop StartCameraAsync from running a
 * second start while one is active or done.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Capture.Frames;
using Windows.Storage.FileProperties;
using Windows.System;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    private static readonly int StableScanRequiredDetections = 1;
    /// <summary>
    /// Each entry pairs a display label, a stored value, the VirtualKey and its numeric Windows key
    /// code; for example F1 is 0x70 and A is 0x41. Space stores a single space character as its
    /// value.
    /// </summary>
    private static readonly HotkeyOption[] HotkeyOptions =
    [
        new("Space", " ", VirtualKey.Space, 0x20),
        new("Enter", "Enter", VirtualKey.Enter, 0x0d),
        new("F1", "F1", VirtualKey.F1, 0x70),
        new("F2", "F2", VirtualKey.F2, 0x71),
        new("F3", "F3", VirtualKey.F3, 0x72),
        new("F4", "F4", VirtualKey.F4, 0x73),
        new("F5", "F5", VirtualKey.F5, 0x74),
        new("F6", "F6", VirtualKey.F6, 0x75),
        new("F7", "F7", VirtualKey.F7, 0x76),
        new("F8", "F8", VirtualKey.F8, 0x77),
        new("F9", "F9", VirtualKey.F9, 0x78),
        new("F10", "F10", VirtualKey.F10, 0x79),
        new("F11", "F11", VirtualKey.F11, 0x7a),
        new("F12", "F12", VirtualKey.F12, 0x7b),
        new("A", "A", VirtualKey.A, 0x41),
        new("B", "B", VirtualKey.B, 0x42),
        new("C", "C", VirtualKey.C, 0x43),
        new("D", "D", VirtualKey.D, 0x44),
        new("E", "E", VirtualKey.E, 0x45),
        new("F", "F", VirtualKey.F, 0x46),
        new("G", "G", VirtualKey.G, 0x47),
        new("H", "H", VirtualKey.H, 0x48),
        new("I", "I", VirtualKey.I, 0x49),
        new("J", "J", VirtualKey.J, 0x4a),
        new("K", "K", VirtualKey.K, 0x4b),
        new("L", "L", VirtualKey.L, 0x4c),
        new("M", "M", VirtualKey.M, 0x4d),
        new("N", "N", VirtualKey.N, 0x4e),
        new("O", "O", VirtualKey.O, 0x4f),
        new("P", "P", VirtualKey.P, 0x50),
        new("Q", "Q", VirtualKey.Q, 0x51),
        new("R", "R", VirtualKey.R, 0x52),
        new("S", "S", VirtualKey.S, 0x53),
        new("T", "T", VirtualKey.T, 0x54),
        new("U", "U", VirtualKey.U, 0x55),
        new("V", "V", VirtualKey.V, 0x56),
        new("W", "W", VirtualKey.W, 0x57),
        new("X", "X", VirtualKey.X, 0x58),
        new("Y", "Y", VirtualKey.Y, 0x59),
        new("Z", "Z", VirtualKey.Z, 0x5a),
        new("0", "0", VirtualKey.Number0, 0x30),
        new("1", "1", VirtualKey.Number1, 0x31),
        new("2", "2", VirtualKey.Number2, 0x32),
        new("3", "3", VirtualKey.Number3, 0x33),
        new("4", "4", VirtualKey.Number4, 0x34),
        new("5", "5", VirtualKey.Number5, 0x35),
        new("6", "6", VirtualKey.Number6, 0x36),
        new("7", "7", VirtualKey.Number7, 0x37),
        new("8", "8", VirtualKey.Number8, 0x38),
        new("9", "9", VirtualKey.Number9, 0x39)
    ];
    /// <summary>
    /// Initial count and maximum are both 4, so at most four thumbnail loads can hold the gate at
    /// the same time.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim ThumbnailLoadGate = new(4, 4);

    private sealed record HotkeyOption(string Label, string Value, VirtualKey VirtualKey, int VirtualKeyCode)
    {
        /// <summary>
        /// Empty sentinel with VirtualKey.None and code 0, used to mean no hotkey.
        /// </summary>
        public static readonly HotkeyOption None = new("", "", VirtualKey.None, 0);
    }

    private sealed record ScanThumbnailFrame(byte[] Pixels, int Width, int Height);

    private async Task DisposeRecordingAsync()
    {
        if (_recording is not null)
        {
            try
            {
                // Errors from finishing are swallowed so the file check and field resets below
                // still run.
                await _recording.FinishAsync();
            }
            catch
            {
            }
        }

        // Cleared even if finishing threw, so a later call does not touch the same recording
        // again.
        _recording = null;

        if (_recordingFile is not null)
        {
            try
            {
                BasicProperties properties = await _recordingFile.GetBasicPropertiesAsync();
                // A size of 0 means no data reached the file, so it is deleted instead of being
                // left behind empty.
                if (properties.Size == 0)
                {
                    await _recordingFile.DeleteAsync();
                }
            }
            catch
            {
            }
        }

        _recordingFile = null;
    }

    private async Task StartCameraAsync()
    {
        // _cameraStarting is set before the first await, so a second call made during startup
        // returns here.
        if (_cameraReady || _cameraStarting)
        {
            return;
        }

        _cameraStarting = true;
        SetCameraStatus("Đang mở camera...", true, null);

        try
        {
            try
            {
                // Only groups with at least one Color source are kept; a group that offers only
                // other source kinds is skipped.
                var groups = (await MediaFrameSourceGroup.FindAllAsync())
                    .Where(group => group.SourceInfos.Any(info => info.SourceKind == MediaFrameSourceKind.Color))
                    .ToList();
                if (groups.Count == 0)
                {
                    SetCameraStatus("Không tìm thấy camera trên máy này.", false, null);
                    return;
                }

                // The handler is detached while the list is rebuilt and index 0 is set, so Clear
                // and the selection change do not fire CameraSelect_SelectionChanged. The first
                // camera is then started directly below.
                CameraSelect.SelectionChanged -= CameraSelect_SelectionChanged;
                CameraSelect.Items.Clear();
                foreach (MediaFrameSourceGroup group in groups)
                {
                    CameraSelect.Items.Add(new ComboBoxItem
                    {
                        Content = group.DisplayName,
                        Tag = group.Id
                    });
                }

                CameraSelect.SelectedIndex = 0;
                CameraSelect.SelectionChanged += CameraSelect_SelectionChanged;
                await StartCameraPreviewAsync(groups[0].Id);
            }
            catch (UnauthorizedAccessException)
            {
                // A denied camera permission gets its own message; both failure paths clean up
                // first so no half-started state remains.
                await CleanupFailedCameraStartAsync();
                SetCameraStatus("Windows dang chan quyen camera. Hay cap quyen Camera cho ung dung trong Settings.", false, null);
            }
            catch (Exception ex)
            {
                await CleanupFailedCameraStartAsync();
                SetCameraStatus("Loi mo camera: " + ex.Message, false, null);
            }
        }
        finally
        {
            // Runs on every exit, including the early return when no camera is found and both
            // catch paths, so a later call can try again.
            _cameraStarting = false;
        }
    }
}
