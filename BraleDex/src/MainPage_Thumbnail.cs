/*
 * Turns a scanned camera frame into a saved thumbnail, keeps the recording timer label current,
 * and builds the recent-videos list. SaveThumbnailAsync wraps raw frame bytes in a SoftwareBitmap
 * and passes it to the other overload, which does the saving. RecordingTimer_Tick reads
 * _isRecording and _recordingStartedAt, which the recording code sets. RenderRecentVideos rebuilds
 * the list from _videoStore. Each row gets its picture from a stored thumbnail file or, when there
 * is none, from the video itself.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using BraleDex.Services;
using Windows.Graphics.Imaging;
using Windows.UI;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BraleDex;

public sealed partial class MainPage
{
    /// <summary>
    /// The bitmap is declared with using, so it is disposed only after the awaited overload has
    /// finished with it.
    /// </summary>
    private async Task<string> SaveThumbnailAsync(string baseName, ScanThumbnailFrame detectedFrame)
    {
        // Pixels must hold Width × Height × 4 bytes. For example, 640x480 needs 1,228,800 bytes.
        using var thumbnail = new SoftwareBitmap(
            BitmapPixelFormat.Bgra8,
            detectedFrame.Width,
            detectedFrame.Height,
            BitmapAlphaMode.Premultiplied);
        // The bytes are read as Bgra8 rows that match the declared width and height, so the frame
        // must already use that layout.
        thumbnail.CopyFromBuffer(detectedFrame.Pixels.AsBuffer());

        return await SaveThumbnailAsync(baseName, thumbnail);
    }

    private void RecordingTimer_Tick(object? sender, object e)
    {
        // Ticks that arrive after recording has ended leave the label alone, so the REC 00:00 text
        // set when recording stops is not overwritten.
        if (!_isRecording)
        {
            return;
        }

        // Subtracting the start time gives a TimeSpan. For example, 83 seconds of recording shows
        // as REC 01:23.
        var duration = DateTimeOffset.Now - _recordingStartedAt;
        // The mm:ss format shows only the minutes part, so after one hour it wraps: 1:05:00 shows
        // as "05:00".
        RecordingTimerText.Text = $"REC {duration:mm\\:ss}";
    }

    private void RenderRecentVideos()
    {
        // The list is rebuilt from scratch on every call, so calling it again after the store
        // changes does not duplicate rows.
        RecentVideosList.Items.Clear();
        // At most the first four videos in store order are shown. An empty store shows a
        // placeholder row instead.
        var recentVideos = _videoStore.Videos.Take(4).ToArray();
        foreach (var video in recentVideos)
        {
            RecentVideosList.Items.Add(CreateRecentVideoItem(video));
        }

        // Counting the list's items rather than the store means the placeholder appears only when
        // no video row was added.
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

    private ListViewItem CreateRecentVideoItem(RecordedVideo video)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(0, 5, 0, 5)
        };

        // The 84 px column holds the 76 px thumbnail with 8 px to spare. The star column takes the
        // rest, so long names are trimmed instead of pushing the Auto-sized buttons off the row.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var thumbnail = CreateRecentVideoThumbnail(video);
        Grid.SetColumn(thumbnail, 0);
        grid.Children.Add(thumbnail);

        var textStack = new StackPanel
        {
            Spacing = 2
        };
        textStack.Children.Add(new TextBlock
        {
            Text = video.Name,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 17, 24, 39)),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        textStack.Children.Add(new TextBlock
        {
            Text = $"{video.CreatedAt:HH:mm dd/MM/yyyy} - {FormatDuration(video.DurationSeconds)} - {GetFileSizeText(video.Path)}",
            Foreground = new SolidColorBrush(Color.FromArgb(255, 107, 114, 128)),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var actionStack = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        actionStack.Children.Add(CreateVideoActionButton("\uE768", "Xem video", video, OpenVideoButton_Click, false));
        actionStack.Children.Add(CreateVideoActionButton("\uE74D", "Xóa video", video, DeleteVideoButton_Click, true));
        Grid.SetColumn(actionStack, 2);
        grid.Children.Add(actionStack);

        // The item's Tag holds the video so handlers can read it from the item.
        return new ListViewItem
        {
            Tag = video,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = grid,
        };
    }

    /// <summary>
    /// A stored thumbnail counts only while its file still exists; otherwise the caller reads
    /// a frame from the video itself.
    /// </summary>
    private static string ResolveThumbnailPath(RecordedVideo video) =>
        !string.IsNullOrWhiteSpace(video.ThumbnailPath) && File.Exists(video.ThumbnailPath) ? video.ThumbnailPath : "";

    private FrameworkElement CreateRecentVideoThumbnail(RecordedVideo video)
    {
        var frame = new Grid
        {
            Width = 76,
            Height = 50
        };

        // Children are layered in the order they are added: the dark background first, then the
        // image, then the play badge on top.
        frame.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 15, 23, 42)),
            CornerRadius = new CornerRadius(8)
        });

        var image = new Image
        {
            Stretch = Stretch.UniformToFill
        };

        // A stored thumbnail is preferred. Without one, a frame is loaded from the video file
        // asynchronously and fills the image later.
        var thumbnailPath = ResolveThumbnailPath(video);
        if (!string.IsNullOrWhiteSpace(thumbnailPath))
        {
            image.Source = new BitmapImage(new Uri(thumbnailPath));
        }
        else
        {
            // The task is not awaited, so the row is returned at once and the dark background
            // shows through the empty image until a source is set.
            _ = LoadVideoThumbnailAsync(image, video);
        }

        frame.Children.Add(image);
        // A 24 px square with a 12 px corner radius makes a round badge, and alpha 210 lets the
        // picture show faintly through it.
        frame.Children.Add(new Border
        {
            Width = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)),
            CornerRadius = new CornerRadius(12),
            Child = new FontIcon
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Glyph = "\uE768",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 245, 158, 11)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        // The outer border clips the contents to the same 8 px rounded corners as the
        // background.
        return new Border
        {
            Width = 76,
            Height = 50,
            CornerRadius = new CornerRadius(8),
            Child = frame
        };
    }
}
