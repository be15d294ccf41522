using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BraleDex.Helpers;
using BraleDex.Services;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BraleDex;

public sealed partial class MainPage
{
    private async Task<string> SaveThumbnailAsync(string baseName)
    {
        if (CameraPreview.XamlRoot is null)
        {
            // An element outside the visual tree cannot be rendered, so there is no thumbnail and
            // an empty path is returned.
            return "";
        }

        var renderBitmap = new RenderTargetBitmap();
        await renderBitmap.RenderAsync(CameraPreview);

        var thumbnailFile = await _videoStore.CreateThumbnailFileAsync(baseName);
        using (var stream = await thumbnailFile.OpenAsync(FileAccessMode.ReadWrite))
        {
            var previewPixels = await renderBitmap.GetPixelsAsync();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
            // The pixels from RenderTargetBitmap are BGRA8. Alpha is ignored for JPEG. The width
            // and height come from the rendered bitmap, not from the element's layout size.
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore,
                (uint)renderBitmap.PixelWidth,
                (uint)renderBitmap.PixelHeight,
                96,
                96,
                previewPixels.ToArray()
            );
            await encoder.FlushAsync();
        }

        RecentThumbnailImage.Source = await LoadBitmapSourceAsync(thumbnailFile.Path);
        return thumbnailFile.Path;
    }

    private async Task<string> SaveThumbnailAsync(string baseName, ScanThumbnailFrame detectedFrame)
    {
        // Pixels must hold Width × Height × 4 bytes. For example, 640x480 needs 1,228,800 bytes.
        using var thumbnail = new SoftwareBitmap(
            BitmapPixelFormat.Bgra8,
            detectedFrame.Width,
            detectedFrame.Height,
            BitmapAlphaMode.Premultiplied);
        thumbnail.CopyFromBuffer(detectedFrame.Pixels.AsBuffer());

        return await SaveThumbnailAsync(baseName, thumbnail);
    }

    private async Task<string> SaveThumbnailAsync(string baseName, SoftwareBitmap thumbnail)
    {
        var thumbnailFile = await _videoStore.CreateThumbnailFileAsync(baseName);
        using (var stream = await thumbnailFile.OpenAsync(FileAccessMode.ReadWrite))
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
            encoder.SetSoftwareBitmap(thumbnail);
            await encoder.FlushAsync();
        }

        // The newest thumbnail replaces the recent image preview.
        RecentThumbnailImage.Source = await LoadBitmapSourceAsync(thumbnailFile.Path);
        return thumbnailFile.Path;
    }

    private void RecordingTimer_Tick(object? sender, object e)
    {
        if (!_isRecording)
        {
            return;
        }

        var duration = DateTimeOffset.Now - _recordingStartedAt;
        // The mm:ss format shows only the minutes part, so after one hour it wraps: 1:05:00 shows
        // as "05:00".
        RecordingTimerText.Text = $"REC {duration:mm\\:ss}";
    }

    private void RenderRecentVideos()
    {
        RecentVideosList.Items.Clear();
        // At most the first four videos in store order are shown. An empty store shows a
        // placeholder row instead.
        var recentVideos = _videoStore.Videos.Take(4).ToArray();
        foreach (var video in recentVideos)
        {
            RecentVideosList.Items.Add(CreateRecentVideoItem(video));
        }

        if (RecentVideosList.Items.Count == 0)
        {
            RecentVideosList.Items.Add(new ListViewItem
            {
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock
                {
                    Text = "Chưa có video nào trong phiên này",
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 107, 114, 128)),
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }
    }
}
