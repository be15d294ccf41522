/*
 * Burns a per-second timestamp badge, and optionally a shipping-code line, into the bottom-right
 * corner of a video, then puts the result in place of the source file. ApplyAsync draws one PNG
 * per second of the clip with CreateTimestampImageAsync into a fresh temp folder and adds each PNG
 * as a one-second overlay with a matching delay. It renders the composition to a sibling
 * ".timestamp.mp4" file and hands that to ReplaceSourceAsync, which moves it over the original.
 * The temp folder and its images are deleted in all cases; a failed render or replace also deletes
 * the output file and rethrows.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using System.Globalization;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.UI;

namespace BraleDex.Services;

/// <summary>Chèn ngày–giờ và mã vận đơn lên video bằng MediaComposition.</summary>
internal static class VideoTimestampProcessor
{
    public static async Task<StorageFile> ApplyAsync(
        StorageFile source,
        DateTimeOffset startedAt,
        MediaEncodingProfile profile,
        string shippingCode,
        string logoPath)
    {
        var composition = new MediaComposition();
        MediaClip videoClip = await MediaClip.CreateFromFileAsync(source);
        composition.Clips.Add(videoClip);

        // Width and height are floored at 1 so a profile with no frame size still yields usable
        // sizes. For 1920x1080 with a shipping code, the badge is 1920*34/100 = 652 wide (inside
        // 360..720) and 108 high, and the margin is max(20, 26) = 26.
        var width = Math.Max(1u, profile.Video.Width);
        var height = Math.Max(1u, profile.Video.Height);
        var hasShippingCode = !string.IsNullOrWhiteSpace(shippingCode);
        var overlayWidth = hasShippingCode ? Math.Clamp(width * 34 / 100, 360u, 720u) : Math.Clamp(width * 25 / 100, 280u, 520u);
        var overlayHeight = hasShippingCode ? Math.Clamp(height * 10 / 100, 80u, 144u) : Math.Clamp(height * 7 / 100, 56u, 96u);
        var margin = Math.Max(20u, width * 14 / 1000);
        var canvasDevice = CanvasDevice.GetSharedDevice();
        using CanvasBitmap? logo = await LoadLogoAsync(canvasDevice, logoPath);
        StorageFolder tempRoot = await StorageFolder.GetFolderFromPathAsync(Path.GetTempPath());
        StorageFolder tempFolder = await tempRoot.CreateFolderAsync(
            $"IxroVexTimestamp-{Guid.NewGuid():N}",
            CreationCollisionOption.FailIfExists);

        try
        {
            var overlays = new MediaOverlayLayer();
            TimeSpan duration = videoClip.TrimmedDuration;
            // A 4.3 s clip gives 5 slots, and the last one lasts only 0.3 s. A zero-length clip
            // still gets one slot, but the break below stops it before anything is drawn.
            int seconds = Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds));
            for (var second = 0; second < seconds; second++)
            {
                TimeSpan clipDuration = duration - TimeSpan.FromSeconds(second);
                TimeSpan overlayDuration = clipDuration < TimeSpan.FromSeconds(1)
                    ? clipDuration
                    : TimeSpan.FromSeconds(1);
                if (overlayDuration <= TimeSpan.Zero)
                    break;

                DateTimeOffset moment = startedAt.AddSeconds(second);
                // The "/" and ":" in this pattern are replaced by the current culture's date and
                // time separators.
                string text = moment.ToString("dd/MM/yyyy  •  HH:mm:ss", CultureInfo.CurrentCulture);
                StorageFile image = await CreateTimestampImageAsync(
                    tempFolder, second, text, shippingCode, overlayWidth, overlayHeight, canvasDevice, logo);
                MediaClip overlayClip = await MediaClip.CreateFromImageFileAsync(image, overlayDuration);
                // Each overlay starts at its own second. Casting to long keeps the subtraction
                // from wrapping around as uint when the badge plus margin is wider than the frame,
                // and the value is clamped to 0 instead. For 1920x1080 the badge lands at (1242,
                // 946).
                var overlay = new MediaOverlay(overlayClip)
                {
                    Delay = TimeSpan.FromSeconds(second),
                    Position = new Windows.Foundation.Rect(
                        Math.Max(0, (long)width - overlayWidth - margin),
                        Math.Max(0, (long)height - overlayHeight - margin),
                        overlayWidth,
                        overlayHeight),
                };
                overlays.Overlays.Add(overlay);
            }
            // The PNGs must still exist when rendering, so the temp folder is only removed in the
            // finally block after this.
            composition.OverlayLayers.Add(overlays);

            StorageFolder parent = await source.GetParentAsync()
                ?? throw new InvalidOperationException("Không xác định được thư mục video.");
            StorageFile output = await parent.CreateFileAsync(
                Path.GetFileNameWithoutExtension(source.Name) + ".timestamp.mp4",
                CreationCollisionOption.GenerateUniqueName);
            try
            {
                TranscodeFailureReason result = await composition.RenderToFileAsync(
                    output, MediaTrimmingPreference.Precise, profile);
                if (result != TranscodeFailureReason.None)
                    throw new InvalidOperationException($"Không chèn được ngày giờ ({result}).");

                // The output file is deleted if anything here throws, including a failure inside
                // ReplaceSourceAsync.
                return await ReplaceSourceAsync(source, output);
            }
            catch
            {
                try { await output.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                throw;
            }
        }
        finally
        {
            // Deletion errors are swallowed so they cannot hide the result or the original
            // exception.
            try { await tempFolder.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
        }
    }

    private static async Task<StorageFile> CreateTimestampImageAsync(
        StorageFolder folder,
        int second,
        string text,
        string shippingCode,
        uint width,
        uint height,
        CanvasDevice canvasDevice,
        CanvasBitmap? logo)
    {
        // Names such as 000004.png are unique per second, so FailIfExists only trips if the same
        // second is drawn twice.
        StorageFile file = await folder.CreateFileAsync($"{second:D6}.png", CreationCollisionOption.FailIfExists);
        // At 96 DPI one device-independent unit equals one pixel, so the width and height match
        // the overlay rectangle exactly.
        using var target = new CanvasRenderTarget(canvasDevice, width, height, 96);
        bool hasShippingCode = !string.IsNullOrWhiteSpace(shippingCode);
        using (CanvasDrawingSession ds = target.CreateDrawingSession())
        using (var format = new CanvasTextFormat
        {
            FontFamily = "Segoe UI",
            FontSize = hasShippingCode ? Math.Max(15, height * 0.22f) : Math.Max(16, height * 0.275f),
            FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 },
            HorizontalAlignment = CanvasHorizontalAlignment.Left,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        })
        using (var codeFormat = new CanvasTextFormat
        {
            FontFamily = "Segoe UI",
            FontSize = Math.Max(16, height * 0.24f),
            FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 },
            HorizontalAlignment = CanvasHorizontalAlignment.Left,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        })
        {
            // Clearing to transparent keeps the area outside the rounded corners see-through in
            // the saved PNG.
            ds.Clear(Color.FromArgb(0, 0, 0, 0));
            float radius = height * 0.28f;
            ds.FillRoundedRectangle(
                0, 0, width, height, radius, radius, Color.FromArgb(204, 11, 18, 28));
            ds.DrawRoundedRectangle(
                0.75f, 0.75f, width - 1.5f, height - 1.5f, radius, radius,
                Color.FromArgb(48, 255, 255, 255), 1.5f);

            // With a 108-pixel height, padding is 12.96 and the logo square is 108 - 25.92 =
            // 82.08.
            float padding = Math.Max(8, height * 0.12f);
            float logoSize = height - padding * 2;
            float textX = padding;
            if (logo is not null)
            {
                ds.FillRoundedRectangle(
                    padding, padding, logoSize, logoSize, logoSize * 0.25f, logoSize * 0.25f,
                    Color.FromArgb(24, 255, 255, 255));
                ds.DrawImage(logo, new Windows.Foundation.Rect(padding, padding, logoSize, logoSize));
                // Text starts 1.55 paddings past the logo. The amber accent line sits in that gap
                // and spans 28% to 72% of the height. Without a logo, text starts at the left
                // padding.
                textX = padding + logoSize + padding * 1.55f;
                float accentX = textX - padding * 0.78f;
                ds.DrawLine(
                    accentX, height * 0.28f, accentX, height * 0.72f,
                    Color.FromArgb(220, 245, 158, 11), Math.Max(1.5f, height * 0.018f));
            }
            // Never below 1, so a very narrow badge still gets a valid text rectangle.
            float textWidth = Math.Max(1, width - textX - padding);
            if (!hasShippingCode)
            {
                ds.DrawText(
                    text,
                    new Windows.Foundation.Rect(textX, 0, textWidth, height),
                    Color.FromArgb(245, 255, 255, 255),
                    format);
            }
            else
            {
                // With a code, the label takes the upper half and the timestamp is drawn in the
                // band starting at 48% of the height, in a slightly smaller font.
                ds.DrawText(
                    "Mã vận đơn: " + TrimShippingCode(shippingCode),
                    new Windows.Foundation.Rect(textX, padding * 0.42f, textWidth, height * 0.5f),
                    Color.FromArgb(255, 251, 191, 36), codeFormat);
                ds.DrawText(
                    text,
                    new Windows.Foundation.Rect(textX, height * 0.48f, textWidth, height * 0.4f),
                    Color.FromArgb(230, 255, 255, 255), format);
            }
        }

        using Windows.Storage.Streams.IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        // PNG keeps the alpha channel, so the badge's transparency carries into the composition.
        await target.SaveAsync(stream, CanvasBitmapFileFormat.Png);
        return file;
    }

    private static async Task<CanvasBitmap?> LoadLogoAsync(CanvasDevice canvasDevice, string logoPath)
    {
        // A missing path, a missing file or a failed load all return null, and the badge is then
        // drawn without a logo.
        if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
            return null;
        try
        {
            return await CanvasBitmap.LoadAsync(canvasDevice, logoPath);
        }
        catch
        {
            return null;
        }
    }

    private static string TrimShippingCode(string shippingCode)
    {
        string value = shippingCode.Trim();
        // Codes longer than 24 characters keep their first 23 characters plus an ellipsis. For
        // example, a 30-character code becomes 24 characters.
        return value.Length <= 24 ? value : value[..23] + "…";
    }

    private static async Task<StorageFile> ReplaceSourceAsync(StorageFile source, StorageFile rendered)
    {
        string name = source.Name;
        // The parent folder and name are captured before the move because afterwards the rendered
        // file occupies the source's place.
        StorageFolder parent = await source.GetParentAsync()
            ?? throw new InvalidOperationException("Không xác định được thư mục video.");
        await rendered.MoveAndReplaceAsync(source);
        // The file is looked up again by the original name, so the caller gets a handle to the
        // replaced file at the source's path.
        return await parent.GetFileAsync(name);
    }
}
