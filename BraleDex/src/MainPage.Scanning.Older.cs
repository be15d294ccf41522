/*
 * Opens a camera for scanning and shuts down a recording, and defines the hotkey table and small
 * records the page uses. StartScannerAsync lists frame source groups that have a color source,
 * fills CameraSelect with them and starts the first one. The _cameraReady and _cameraStarting
 * flags keep two starts from overlapping. Any failure goes through CleanupFailedCameraStartAsync
 * before the status text is set. FinishRecordingAsync ends the active recording and clears
 * _recording and _recordingFile, deleting the file if it is empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Capture.Frames;
using Windows.System;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    private static readonly int StableScanRequiredDetections = 1;

    /// <summary>
    /// Each entry holds a display label, a stored value, the VirtualKey member and its numeric
    /// code, which matches the enum value (Enter is 13). Space stores a literal space as its value
    /// instead of its label.
    /// </summary>
    private static readonly HotkeyOption[] HotkeyOptions =
    {
        new("Space", " ", VirtualKey.Space, 32),
        new("Enter", "Enter", VirtualKey.Enter, 13),
        new("F1", "F1", VirtualKey.F1, 112),
        new("F2", "F2", VirtualKey.F2, 113),
        new("F3", "F3", VirtualKey.F3, 114),
        new("F4", "F4", VirtualKey.F4, 115),
        new("F5", "F5", VirtualKey.F5, 116),
        new("F6", "F6", VirtualKey.F6, 117),
        new("F7", "F7", VirtualKey.F7, 118),
        new("F8", "F8", VirtualKey.F8, 119),
        new("F9", "F9", VirtualKey.F9, 120),
        new("F10", "F10", VirtualKey.F10, 121),
        new("F11", "F11", VirtualKey.F11, 122),
        new("F12", "F12", VirtualKey.F12, 123),
        new("A", "A", VirtualKey.A, 65),
        new("B", "B", VirtualKey.B, 66),
        new("C", "C", VirtualKey.C, 67),
        new("D", "D", VirtualKey.D, 68),
        new("E", "E", VirtualKey.E, 69),
        new("F", "F", VirtualKey.F, 70),
        new("G", "G", VirtualKey.G, 71),
        new("H", "H", VirtualKey.H, 72),
        new("I", "I", VirtualKey.I, 73),
        new("J", "J", VirtualKey.J, 74),
        new("K", "K", VirtualKey.K, 75),
        new("L", "L", VirtualKey.L, 76),
        new("M", "M", VirtualKey.M, 77),
        new("N", "N", VirtualKey.N, 78),
        new("O", "O", VirtualKey.O, 79),
        new("P", "P", VirtualKey.P, 80),
        new("Q", "Q", VirtualKey.Q, 81),
        new("R", "R", VirtualKey.R, 82),
        new("S", "S", VirtualKey.S, 83),
        new("T", "T", VirtualKey.T, 84),
        new("U", "U", VirtualKey.U, 85),
        new("V", "V", VirtualKey.V, 86),
        new("W", "W", VirtualKey.W, 87),
        new("X", "X", VirtualKey.X, 88),
        new("Y", "Y", VirtualKey.Y, 89),
        new("Z", "Z", VirtualKey.Z, 90),
        new("0", "0", VirtualKey.Number0, 48),
        new("1", "1", VirtualKey.Number1, 49),
        new("2", "2", VirtualKey.Number2, 50),
        new("3", "3", VirtualKey.Number3, 51),
        new("4", "4", VirtualKey.Number4, 52),
        new("5", "5", VirtualKey.Number5, 53),
        new("6", "6", VirtualKey.Number6, 54),
        new("7", "7", VirtualKey.Number7, 55),
        new("8", "8", VirtualKey.Number8, 56),
        new("9", "9", VirtualKey.Number9, 57)
    };

    private async Task StartScannerAsync()
    {
        // _cameraStarting is set before the first await, so a second call made while the first is
        // still pending returns here. The finally block resets it on every path, including the
        // early return when no camera exists.
        if (_cameraReady || _cameraStarting) return;
        _cameraStarting = true;
        SetCameraStatus("Đang mở camera...", true);

        try
        {
            // Only groups with at least one Color source are kept, so groups without a color
            // stream never reach the picker.
            var groups = (await MediaFrameSourceGroup.FindAllAsync())
                .Where(group => group.SourceInfos.Any(info => info.SourceKind == MediaFrameSourceKind.Color))
                .ToList();

            if (groups.Count == 0)
            {
                SetCameraStatus("Không tìm thấy camera trên máy này.", false);
                return;
            }

            // The handler is detached while the list is rebuilt, so clearing items and setting
            // SelectedIndex do not run CameraSelect_SelectionChanged and start a second camera. It
            // is attached again after index 0 is selected.
            CameraSelect.SelectionChanged -= CameraSelect_SelectionChanged;
            CameraSelect.Items.Clear();
            foreach (var group in groups)
            {
                CameraSelect.Items.Add(new ComboBoxItem
                {
                    Content = group.DisplayName,
                    Tag = group.Id
                });
            }

            CameraSelect.SelectedIndex = 0;
            CameraSelect.SelectionChanged += CameraSelect_SelectionChanged;
            // groups[0] is the same group as the item selected at index 0, so the picker and the
            // running camera agree.
            await StartCameraByGroupIdAsync(groups[0].Id);
        }
        catch (UnauthorizedAccessException)
        {
            // Cleanup runs before the status update so a partly started camera is released first.
            await CleanupFailedCameraStartAsync();
            SetCameraStatus("Windows dang chan quyen camera. Hay cap quyen Camera cho ung dung trong Settings.", false);
        }
        catch (Exception ex)
        {
            await CleanupFailedCameraStartAsync();
            SetCameraStatus($"Loi mo camera: {ex.Message}", false);
        }
        finally
        {
            _cameraStarting = false;
        }
    }

    private async Task FinishRecordingAsync()
    {
        if (_recording != null)
        {
            try
            {
                // Errors from FinishAsync are ignored, so the fields below are still cleared and
                // the file check still runs.
                await _recording.FinishAsync();
            }
            catch
            {
            }
        }

        _recording = null;

        if (_recordingFile != null)
        {
            try
            {
                var properties = await _recordingFile.GetBasicPropertiesAsync();
                // A zero-byte file means nothing was written, so it is deleted. Any error while
                // reading or deleting is ignored.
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

    /// <summary>
    /// Pixels is a raw buffer with its width and height; no pixel format is stored with it.
    /// </summary>
    private sealed record ScanThumbnailFrame(byte[] Pixels, int Width, int Height);

    private sealed record HotkeyOption(string Label, string Value, Windows.System.VirtualKey VirtualKey, int VirtualKeyCode)
    {
        /// <summary>
        /// None has empty strings and key code 0.
        /// </summary>
        public static readonly HotkeyOption None = new("", "", (Windows.System.VirtualKey)0, 0);
    }
}
