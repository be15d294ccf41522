/*
 * Builds the camera tab's scanned-code chips and keeps the preview frame and camera choice in step
 * with the two selection boxes. A change of camera or aspect ratio restarts the preview with the
 * selected camera's Tag, but only when the camera is ready and no recording is running. The ratio
 * string in _selectedAspectRatio sets the frame height and is also what AspectRatioDistance scores
 * a width and height against.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.UI;

namespace BraleDex;

public sealed partial class MainPage
{
    /// <summary>
    /// Zero item padding and stretched content let the rounded border fill the list row, and a long
    /// code is cut with an ellipsis instead of wrapping.
    /// </summary>
    private static ListViewItem CreateScannedCodeChip(string code)
    {
        var chip = new ListViewItem
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        chip.Content = new Border
        {
            Padding = new Thickness(10, 5, 10, 5),
            Background = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new TextBlock
            {
                Text = code,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 51, 65, 85)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        return chip;
    }

    private void ClearScannedCodes()
    {
        _scannedCodes.Clear();
        _stableScanCandidate = "";
        _stableScanCount = 0;
        _pendingScanThumbnail = null;
        _autoScanTriggerCode = "";
        // The scan gate, the pending thumbnail and the auto-scan trigger are reset together with
        // the codes, and the count label returns to zero.
        _scanRecordingGate.Reset();
        ScannedCodesList.Items.Clear();
        CodeCountText.Text = "0 mã";
    }

    private async void CameraSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_cameraReady || _isRecording || CameraSelect.SelectedItem is not ComboBoxItem { Tag: not null } selectedItem)
        {
            return;
        }

        SetCameraStatus("Đang đổi camera...", true);
        try
        {
            await StartCameraPreviewAsync(selectedItem.Tag.ToString() ?? "");
        }
        catch (Exception ex)
        {
            SetCameraStatus("Không đổi được camera: " + ex.Message, false);
        }
    }

    private async void AspectRatioSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AspectRatioSelect.SelectedItem is not ComboBoxItem { Tag: not null } item)
        {
            return;
        }

        _selectedAspectRatio = item.Tag.ToString() ?? "16:9";
        ApplyCameraAspectRatio();

        // The frame is resized even when the preview cannot be restarted, because the restart
        // needs a ready, idle camera and a tagged selection.
        if (!_cameraReady || _isRecording || CameraSelect.SelectedItem is not ComboBoxItem { Tag: not null } selectedItem)
        {
            return;
        }

        SetCameraStatus("Đang đổi khung " + _selectedAspectRatio + "...", true);
        try
        {
            await StartCameraPreviewAsync(selectedItem.Tag.ToString() ?? "");
        }
        catch (Exception ex)
        {
            SetCameraStatus("Không đổi được khung hình: " + ex.Message, false);
        }
    }

    private void ApplyCameraAspectRatio()
    {
        var ratio = GetSelectedAspectRatioValue();
        // Before layout ActualWidth is 0, so 760 is assumed. For example, 760 at 16:9 gives 427.5,
        // while 200 wide at 1:1 gives 200, which is raised to the 260 floor.
        var width = CameraPreviewFrame.ActualWidth > 0 ? CameraPreviewFrame.ActualWidth : 760;
        CameraPreviewFrame.Height = Math.Max(260, width / ratio);
    }

    private void CameraPreviewFrame_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyCameraAspectRatio();
    }

    private double AspectRatioDistance(uint width, uint height)
    {
        // A zero height scores as the worst possible match instead of dividing by zero.
        if (height == 0)
        {
            return double.MaxValue;
        }

        // For example, 1920x1080 against 16:9 scores 0, and 640x480 scores about 0.444.
        return Math.Abs((width / (double)height) - GetSelectedAspectRatioValue());
    }

    private double GetSelectedAspectRatioValue()
    {
        // Any other value, including the "16:9" fallback, maps to 16:9.
        return _selectedAspectRatio switch
        {
            "4:3" => 4.0 / 3.0,
            "1:1" => 1.0,
            _ => 16.0 / 9.0
        };
    }
}
