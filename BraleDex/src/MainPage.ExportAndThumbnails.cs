/*
 * Exports recorded videos to a location the user picks, loads shell thumbnails for video list
 * images, and saves a camera preview frame as a JPEG. Export copies the file after a save picker
 * and reports the result in VideosStatusText. Thumbnail loads pass one at a time through
 * ThumbnailLoadGate. A preview capture takes a frame from _mediaCapture and passes it to
 * SaveThumbnailAsync, which writes it into the "images" subfolder and returns the new file's path.
 */
using BraleDex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        private async void ExportVideo_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a RecordedVideo starts an export; any other sender is
            // ignored.
            if (sender is not Button { Tag: RecordedVideo video })
                return;
            if (!File.Exists(video.Path))
            {
                VideosStatusText.Text = "File video không còn tồn tại trên ổ đĩa.";
                return;
            }

            try
            {
                var picker = new FileSavePicker
                {
                    SuggestedFileName = Path.GetFileNameWithoutExtension(video.Name)
                };
                picker.FileTypeChoices.Add("MP4 video", [".mp4"]);
                // Desktop pickers need an owner window handle, so the picker is tied to the main
                // window whenever one exists.
                if (App.MainWindowInstance is not null)
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));

                var file = await picker.PickSaveFileAsync();
                // A null file means the user cancelled, so the status text stays unchanged.
                if (file is null) return;

                // Picking the video's own path is reported instead of copying the file onto
                // itself; the comparison ignores case because Windows paths do.
                if (string.Equals(video.Path, file.Path, StringComparison.OrdinalIgnoreCase))
                {
                    VideosStatusText.Text = "Video đã ở đúng vị trí xuất.";
                    return;
                }

                // The picker can return a file that already exists, so overwriting is allowed.
                File.Copy(video.Path, file.Path, overwrite: true);
                VideosStatusText.Text = $"Đã xuất video: {file.Path}";
            }
            catch (Exception ex)
            {
                VideosStatusText.Text = $"Không xuất được video: {ex.Message}";
            }
        }

        private async Task LoadVideoThumbnailAsync(Image image, RecordedVideo video, uint requestedSize = 256)
        {
            // Thumbnails are a background UI detail, so we serialize their
            // load/open path.
            await ThumbnailLoadGate.WaitAsync();
            try
            {
                // Any failure while finding, opening or decoding the thumbnail is swallowed, so
                // the image just keeps its current source.
                try
                {
                    // Missing or zero-length files are skipped before asking the shell for a
                    // thumbnail.
                    if (File.Exists(video.Path) && new FileInfo(video.Path).Length > 0)
                    {
                        var storageFile = await StorageFile.GetFileFromPathAsync(video.Path);
                        using var thumbnail = await storageFile.GetThumbnailAsync(ThumbnailMode.VideosView, requestedSize);
                        if (thumbnail is { Size: > 0 })
                        {
                            // Decoding straight to the requested width avoids holding a full-size
                            // bitmap in memory.
                            var bitmap = new BitmapImage { DecodePixelWidth = (int)requestedSize };
                            await bitmap.SetSourceAsync(thumbnail);
                            image.Source = bitmap;
                        }
                    }
                }
                catch { }
            }
            finally
            {
                // Releasing in finally lets the next waiting loader proceed even if an exception
                // escapes.
                ThumbnailLoadGate.Release();
            }
        }

        private async Task<string> TryCapturePreviewImageAsync(string baseName)
        {
            if (_mediaCapture is null) return "";
            // A 640x360 BGRA8 frame is allocated for the preview to be copied into.
            var previewFrame = new Windows.Media.VideoFrame(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                640,
                360);
            try
            {
                var frame = await _mediaCapture.GetPreviewFrameAsync(previewFrame);
                var bitmap = frame.SoftwareBitmap;
                if (bitmap is null) return "";
                return await SaveThumbnailAsync(baseName, bitmap);
            }
            finally
            {
                // The frame is disposed whether the capture and save succeed or throw.
                previewFrame.Dispose();
            }
        }

        private async Task<string> SaveThumbnailAsync(string baseName, Windows.Graphics.Imaging.SoftwareBitmap thumbnail)
        {
            var imageFolder = await GetVideoSubfolderAsync("images");
            // GenerateUniqueName adds a suffix rather than overwriting an earlier image with the
            // same base name.
            var imageFile = await imageFolder.CreateFileAsync(baseName + ".jpg", CreationCollisionOption.GenerateUniqueName);
            await using (var stream = await imageFile.OpenStreamForWriteAsync())
            {
                var encoderOptions = new BitmapPropertySet
                {
                    { "ImageQuality", new BitmapTypedValue((float)_settings.GetDouble("imageQuality", 0.9), Windows.Foundation.PropertyType.Single) }
                };
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream.AsRandomAccessStream(), encoderOptions);
                encoder.SetSoftwareBitmap(thumbnail);
                const uint maxWidth = 1280;
                encoder.BitmapTransform.ScaledWidth = maxWidth;
                // The width is always set to 1280 and the height keeps the aspect ratio. For
                // example, 640x360 gives 1280*360/640 = 720. Integer division truncates, and
                // Math.Max keeps the height at least 1.
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, maxWidth * thumbnail.PixelHeight / thumbnail.PixelWidth);
                // A small thumbnail is also embedded inside the JPEG.
                encoder.IsThumbnailGenerated = true;
                await encoder.FlushAsync();
            }
            return imageFile.Path;
        }
    }
}
