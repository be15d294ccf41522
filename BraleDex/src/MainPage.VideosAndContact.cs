/*
 * Builds and drives the recorded-video screen and the contact panel of MainPage. Search text is
 * debounced by a timer, then matched against each video's name, path and codes. The results go
 * into VideosList as grid cards or list rows, paged by _visibleVideoLimit. Every search, view or
 * paging change goes through RenderVideosPage, which clears and rebuilds all items. Each item's
 * buttons carry their RecordedVideo in Tag, and the open, export and delete handlers read it back
 * from there. The contact panel reads cached contact JSON from settings, accepting several alias
 * keys per channel, and shows or hides each contact button to match.
 */
using System.Text.Json.Nodes;
using BraleDex.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Builds a square icon-only button for one video. The video goes into Tag so one shared
        /// Click handler can tell which video was pressed, and danger switches the button to a
        /// reddish palette. Because the button has no text, the name serves as both its accessible
        /// name and its tooltip.
        /// </summary>
        private Button CreateVideoActionButton(string glyph, string name, RecordedVideo video, RoutedEventHandler handler, bool danger)
        {
            Button button = new()
            {
                Content = new FontIcon
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    Glyph = glyph,
                    FontSize = 14
                },
                Tag = video,
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                Background = new SolidColorBrush(danger ? Color.FromArgb(255, 254, 242, 242) : Color.FromArgb(255, 248, 250, 252)),
                Foreground = new SolidColorBrush(danger ? Color.FromArgb(255, 220, 38, 38) : Color.FromArgb(255, 51, 65, 85)),
                BorderBrush = new SolidColorBrush(danger ? Color.FromArgb(255, 254, 202, 202) : Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Builds the placeholder item shown when no video matches. Its title and hint are chosen
        /// from _videoSearchText as it stands at render time.
        /// </summary>
        private FrameworkElement CreateVideoEmptyState()
        {
            StackPanel panel = new()
            {
                Width = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 14
            };
            panel.Children.Add(new Border
            {
                Width = 68,
                Height = 68,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                Child = new FontIcon
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    Glyph = "\uE8B2",
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 100, 116, 139)),
                    FontSize = 34,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            // A blank or whitespace-only search means the store itself has no videos, so the text
            // invites a first recording instead of suggesting a different search term.
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_videoSearchText) ? "Chưa có video nào" : "Không tìm thấy video",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 30, 41, 59)),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_videoSearchText) ? "Quay video đầu tiên để bắt đầu lưu lịch sử." : "Thử tìm bằng tên file hoặc mã khác.",
                Foreground = new SolidColorBrush(Color.FromArgb(255, 107, 114, 128)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            return new Border
            {
                Width = 500,
                Padding = new Thickness(34, 32, 34, 32),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(28, 15, 23, 42)),
                BorderThickness = new Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                Child = panel
            };
        }

        /// <summary>
        /// Returns the input unchanged when no search is set. Otherwise it keeps videos whose name,
        /// path or any code contains the text, ignoring case. The result is lazy, so
        /// RenderVideosPage materialises it once with ToList.
        /// </summary>
        private IEnumerable<RecordedVideo> FilterVideos(IEnumerable<RecordedVideo> videos)
        {
            if (string.IsNullOrWhiteSpace(_videoSearchText))
            {
                return videos;
            }

            return videos.Where(video =>
                video.Name.Contains(_videoSearchText, StringComparison.OrdinalIgnoreCase) ||
                video.Path.Contains(_videoSearchText, StringComparison.OrdinalIgnoreCase) ||
                video.Codes.Any(code => code.Contains(_videoSearchText, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Negative input is clamped to zero. Example: 75 gives "1:15", while 3725 has TotalHours
        /// of about 1.03 and gives "1:02:05".
        /// </summary>
        private static string FormatDuration(int seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
        }

        /// <summary>
        /// A missing file reports "0 MB" rather than throwing. Example: 5,767,168 bytes / 1024 /
        /// 1024 = 5.5, shown as "5.5 MB".
        /// </summary>
        private static string GetFileSizeText(string path)
        {
            if (!File.Exists(path))
            {
                return "0 MB";
            }

            double megabytes = new FileInfo(path).Length / 1024d / 1024d;
            return $"{megabytes:0.0} MB";
        }

        private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke restarts the timer, so the list renders once typing pauses.
            _videoSearchTimer.Stop();
            _videoSearchTimer.Start();
        }

        /// <summary>
        /// Stops the timer so it fires once per pause in typing. It then commits the trimmed text
        /// and resets the page limit to VideoPageSize, so a new search starts from the first page.
        /// </summary>
        private void VideoSearchTimer_Tick(object? sender, object e)
        {
            _videoSearchTimer.Stop();
            _videoSearchText = SearchInput.Text.Trim();
            _visibleVideoLimit = VideoPageSize;
            RenderVideosPage();
        }

        /// <summary>
        /// Only the loading case writes status text; turning loading off leaves the current text
        /// for the next render to replace.
        /// </summary>
        private void SetVideosLoadingState(bool loading)
        {
            VideosLoadingRing.IsActive = loading;
            VideosLoadingRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (loading)
            {
                VideosStatusText.Text = "Đang tải danh sách video...";
            }
        }

        /// <summary>
        /// Shows the matching videos up to _visibleVideoLimit, as cards (grid) or rows (list), with
        /// a button that shows VideoPageSize more when the list is cut.
        /// </summary>
        private void RenderVideosPage()
        {
            // Returns without touching the list until the store has loaded, so early ticks or view
            // toggles never render an empty or partial list.
            if (!_videoStoreLoaded)
            {
                return;
            }
            VideosList.Items.Clear();
            List<RecordedVideo> matches = FilterVideos(_videoStore.Videos).ToList();
            // In list mode each row stretches to the list width minus 40, but never below 360. For
            // example, width 1000 gives 960 and width 300 gives 360. Grid cards are always 250
            // wide.
            double itemWidth = _videosListViewMode ? Math.Max(360, VideosList.ActualWidth - 40) : 250;
            foreach (RecordedVideo video in matches.Take(_visibleVideoLimit))
            {
                StackPanel layout = new() { Orientation = _videosListViewMode ? Orientation.Horizontal : Orientation.Vertical, Spacing = 10 };
                // Grid cards wrap the thumbnail in a 226-wide Viewbox so it scales to fit the
                // card; list rows use the thumbnail at its natural size.
                layout.Children.Add(_videosListViewMode
                    ? CreateRecentVideoThumbnail(video)
                    : new Viewbox { Width = 226, Child = CreateRecentVideoThumbnail(video) });
                StackPanel details = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
                details.Children.Add(new TextBlock { Text = video.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                details.Children.Add(new TextBlock
                {
                    Text = $"{video.CreatedAt:HH:mm dd/MM/yyyy} - {FormatDuration(video.DurationSeconds)} - {GetFileSizeText(video.Path)}",
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 107, 114, 128)),
                    FontSize = 12
                });
                StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
                actions.Children.Add(CreateVideoActionButton("\uE768", "Mở video", video, OpenVideoButton_Click, false));
                actions.Children.Add(CreateVideoActionButton("\uEDE1", "Xuất video", video, ExportVideoButton_Click, false));
                actions.Children.Add(CreateVideoActionButton("\uE74D", "Xóa video", video, DeleteVideoButton_Click, true));
                details.Children.Add(actions);
                layout.Children.Add(details);
                VideosList.Items.Add(new ListViewItem { Tag = video, Width = itemWidth, Padding = new Thickness(8), Content = layout });
            }

            // The placeholder item is not hit-testable, so clicking it cannot select it or trigger
            // an action.
            if (matches.Count == 0)
            {
                VideosList.Items.Add(new ListViewItem { Content = CreateVideoEmptyState(), IsHitTestVisible = false });
            }
            else if (matches.Count > _visibleVideoLimit)
            {
                // The label shows how many matches are still hidden; for example, 45 matches at a
                // limit of 20 shows "(25 video)".
                Button more = new() { Content = $"Xem thêm ({matches.Count - _visibleVideoLimit} video)", Style = (Style)Resources["SecondaryButtonStyle"] };
                more.Click += (_, _) =>
                {
                    // Grows the limit by one page and rebuilds the whole list. The search text is
                    // unchanged, so the same matches are recomputed and more of them shown.
                    _visibleVideoLimit += VideoPageSize;
                    RenderVideosPage();
                };
                VideosList.Items.Add(new ListViewItem { Width = itemWidth, Content = more });
            }

            // The shown count is capped by the limit, so 45 matches at limit 20 reads "20/45".
            // Total disk size comes from _totalVideoBytes, not from the filtered matches.
            VideosStatusText.Text = $"{Math.Min(matches.Count, _visibleVideoLimit)}/{matches.Count} video - tổng dung lượng {DiskSpaceService.FormatBytes(_totalVideoBytes)}";
        }

        /// <summary>
        /// Unlike the debounce tick, this leaves _visibleVideoLimit as it is, so the current page
        /// size carries over to the new search.
        /// </summary>
        private void SearchVideos_Click(object sender, RoutedEventArgs e)
        {
            _videoSearchText = SearchInput.Text.Trim();
            RenderVideosPage();
        }

        /// <summary>
        /// Resets both the box and the committed search text so the next render shows every video;
        /// the page limit is kept.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchInput.Text = "";
            _videoSearchText = "";
            RenderVideosPage();
        }

        private void GridView_Click(object sender, RoutedEventArgs e)
        {
            _videosListViewMode = false;
            RenderVideosPage();
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            _videosListViewMode = true;
            RenderVideosPage();
        }

        /// <summary>
        /// Re-renders from the in-memory store only; nothing is reloaded from disk.
        /// </summary>
        private void RefreshVideos_Click(object sender, RoutedEventArgs e) => RenderVideosPage();

        private void OpenVideoFolder_Click(object sender, RoutedEventArgs e)
        {
            // Creates the "videos" subfolder first so the folder can be opened even before
            // anything has been recorded.
            Directory.CreateDirectory(Path.Combine(_settings.VideoPath, "videos"));
            OpenExternal(Path.Combine(_settings.VideoPath, "videos"));
        }

        /// <summary>
        /// Only items built by RenderVideosPage carry a video in Tag; the placeholder and the "show
        /// more" item have none and are ignored. Selecting the item first lets the selected-video
        /// commands act on it afterwards.
        /// </summary>
        private void VideosList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is ListViewItem item &&
                item.Tag is RecordedVideo video)
            {
                VideosList.SelectedItem = item;
                OpenVideo(video);
            }
        }

        private void OpenVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RecordedVideo video })
            {
                OpenVideo(video);
            }
        }

        /// <summary>
        /// The Tag test only guards against other senders; the same sender and args are forwarded
        /// to ExportVideo_Click.
        /// </summary>
        private void ExportVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RecordedVideo })
            {
                ExportVideo_Click(sender, e);
            }
        }

        private void DeleteVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RecordedVideo video })
            {
                DeleteVideo(video);
            }
        }

        private void OpenSelectedVideo_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedVideo(out RecordedVideo video))
            {
                // Status messages here and in DeleteVideo are written without diacritics, unlike
                // the other messages in this screen.
                VideosStatusText.Text = "Hay chon mot video truoc.";
                return;
            }

            OpenVideo(video);
        }

        /// <summary>
        /// Checks the file first, so a video removed from disk yields a status message instead of
        /// an external open of a missing path.
        /// </summary>
        private void OpenVideo(RecordedVideo video)
        {
            if (!File.Exists(video.Path))
            {
                VideosStatusText.Text = "File video không còn tồn tại trên ổ đĩa.";
                return;
            }

            OpenExternal(video.Path);
            VideosStatusText.Text = $"Đã mở {video.Name}";
        }

        private void DeleteSelectedVideo_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedVideo(out RecordedVideo video))
            {
                VideosStatusText.Text = "Hay chon mot video truoc.";
                return;
            }

            DeleteVideo(video);
        }

        /// <summary>
        /// On failure the out value is a new empty RecordedVideo rather than null, so callers must
        /// rely on the returned bool, not on the video.
        /// </summary>
        private bool TryGetSelectedVideo(out RecordedVideo video)
        {
            if (VideosList.SelectedItem is ListViewItem item &&
                item.Tag is RecordedVideo selected)
            {
                video = selected;
                return true;
            }

            video = new RecordedVideo();
            return false;
        }

        private void DeleteVideo(RecordedVideo video)
        {
            // If the video's Id is not in the in-memory list, the store is reloaded from disk
            // before deleting.
            if (_videoStore.Videos.All(item => item.Id != video.Id))
            {
                _videoStore.Load();
            }

            try
            {
                // Each file is deleted only if it exists, so a video whose file is already gone
                // can still be removed from the store.
                if (File.Exists(video.Path))
                {
                    File.Delete(video.Path);
                }

                if (!string.IsNullOrWhiteSpace(video.ThumbnailPath) &&
                    File.Exists(video.ThumbnailPath))
                {
                    File.Delete(video.ThumbnailPath);
                }

                // Matches by Id or by Path, so duplicate entries pointing at the same file are
                // removed together. This runs after the file deletes; if a delete throws, the
                // entry stays and the error appears in the status text.
                _videoStore.Videos.RemoveAll(item => item.Id == video.Id || item.Path == video.Path);
                _videoStore.Save();
                _activityStore.Add("video-delete", $"Da xoa video {video.Name}");
                // The video list, the recent list and the disk space figure are refreshed only
                // after the store is saved, so all three read the updated data.
                RenderVideosPage();
                RenderRecentVideos();
                HydrateDiskSpace();
            }
            catch (Exception error)
            {
                VideosStatusText.Text = $"Khong xoa duoc video: {error.Message}";
            }
        }

        /// <summary>
        /// Whether the fetch succeeds or throws, the panel is filled from the settings cache, so a
        /// failed request falls back to whatever contact data is cached.
        /// </summary>
        private async Task RefreshContactAsync()
        {
            try
            {
                await _api.GetAppContactAsync();
                HydrateContactFromCache();
            }
            catch
            {
                HydrateContactFromCache();
            }
        }

        private void HydrateContactFromCache()
        {
            // Reloads settings first so the read sees the latest cachedContactData.
            _settings.Load();
            // A missing or non-object entry becomes an empty object. Every lookup then comes back
            // empty and the fallbacks below apply.
            JsonObject contact = _settings.Data["cachedContactData"] as JsonObject ?? new JsonObject();
            string website = FirstNonEmpty(contact, "website", "url", "site", "domain");
            string email = FirstNonEmpty(contact, "email", "support_email");
            string zalo = FirstNonEmpty(contact, "zalo", "zalo_url", "zalo_oa");
            string messenger = FirstNonEmpty(contact, "messenger", "messenger_url", "facebook", "facebook_url");
            // With no cached website, ContactPageUrl is used instead, so the website button always
            // has a target and is always shown.
            _contactWebsiteUrl = NormalizeWebsiteUrl(string.IsNullOrWhiteSpace(website) ? ContactPageUrl : website);
            _contactEmail = string.IsNullOrWhiteSpace(email) ? "support@vendor-portal.example" : email.Trim();
            _contactZaloUrl = NormalizeZaloUrl(zalo);
            _contactMessengerUrl = NormalizeMessengerUrl(messenger);

            ContactWebsiteButton.Visibility = Visibility.Visible;
            // Email and Messenger visibility test the raw cached values, so the email button hides
            // while the fallback address is in use. Zalo is tested after normalisation, so it
            // hides whenever NormalizeZaloUrl returns an empty string.
            ContactEmailButton.Visibility = string.IsNullOrWhiteSpace(email) ? Visibility.Collapsed : Visibility.Visible;
            ContactZaloButton.Visibility = string.IsNullOrWhiteSpace(_contactZaloUrl) ? Visibility.Collapsed : Visibility.Visible;
            ContactMessengerButton.Visibility = string.IsNullOrWhiteSpace(messenger) ? Visibility.Collapsed : Visibility.Visible;

            ContactWebsiteText.Text = DisplayWebsite(_contactWebsiteUrl);
            ContactEmailTextBlock.Text = _contactEmail;
            ContactZaloText.Text = "Nhắn tin Zalo";
            // Without a cached Messenger value the label shows a fixed name, but that case never
            // appears because the Messenger button is collapsed above.
            ContactMessengerText.Text = string.IsNullOrWhiteSpace(messenger) ? "Vendor Portal" : "Nhắn tin Messenger";
        }
    }
}
