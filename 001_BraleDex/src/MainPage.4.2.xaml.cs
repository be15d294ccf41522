using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BraleDex.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Color = Windows.UI.Color;
using Image = Microsoft.UI.Xaml.Controls.Image;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Builds a square icon button that carries the video in Tag for the shared click handlers;
        /// danger switches to the red palette.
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
            // The name is used both as the accessible name and as the tooltip, since the button
            // shows only an icon.
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// The wording depends on the search text: a blank search means there are no videos yet,
        /// otherwise nothing matched.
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
        /// With a blank search, all videos are returned unfiltered; otherwise a match on name, path
        /// or any code counts, ignoring case.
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

        private static string FormatDuration(int seconds)
        {
            // Negative durations are clamped to zero; e.g. 3725 seconds shows as "1:02:05" and 65
            // seconds as "1:05".
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
        }

        private static string GetFileSizeText(string path)
        {
            if (!File.Exists(path))
            {
                return "0 MB";
            }

            // Size is in binary megabytes with one decimal, e.g. 1572864 bytes shows "1.5 MB"; a
            // missing file shows "0 MB" instead of throwing.
            double megabytes = new FileInfo(path).Length / 1024d / 1024d;
            return $"{megabytes:0.0} MB";
        }

        private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search text is trimmed so that surrounding spaces never affect the match or the
            // empty-state wording.
            _videoSearchText = SearchInput.Text.Trim();
            RenderVideosPage();
        }

        private void SearchVideos_Click(object sender, RoutedEventArgs e)
        {
            _videoSearchText = SearchInput.Text.Trim();
            RenderVideosPage();
        }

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

        private void RefreshVideos_Click(object sender, RoutedEventArgs e) => RenderVideosPage();

        private void OpenVideoFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so that opening it never fails on a fresh install.
            Directory.CreateDirectory(Path.Combine(_settings.VideoPath, "videos"));
            OpenExternal(Path.Combine(_settings.VideoPath, "videos"));
        }

        private void VideosList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Items are ListViewItem containers carrying the video in Tag; clicks on anything else
            // are ignored.
            if (e.ClickedItem is ListViewItem item &&
                item.Tag is RecordedVideo video)
            {
                // The clicked item is selected so that the open and delete actions for the
                // selection act on the same video.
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

        private async void ExportVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: RecordedVideo video })
            {
                await ExportVideoAsync(video);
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
                VideosStatusText.Text = "Hay chon mot video truoc.";
                return;
            }

            OpenVideo(video);
        }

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

        private bool TryGetSelectedVideo(out RecordedVideo video)
        {
            if (VideosList.SelectedItem is ListViewItem item &&
                item.Tag is RecordedVideo selected)
            {
                video = selected;
                return true;
            }

            // A new placeholder video is returned on failure so that the out value is never null;
            // callers must check the result first.
            video = new RecordedVideo();
            return false;
        }

        private void DeleteVideo(RecordedVideo video)
        {
            // The store is reloaded only when this video's id is not in memory, so that the
            // RemoveAll and Save below work on the persisted list and do not overwrite it with a
            // stale one.
            if (_videoStore.Videos.All(item => item.Id != video.Id))
            {
                _videoStore.Load();
            }

            try
            {
                if (File.Exists(video.Path))
                {
                    File.Delete(video.Path);
                }

                if (!string.IsNullOrWhiteSpace(video.ThumbnailPath) &&
                    File.Exists(video.ThumbnailPath))
                {
                    File.Delete(video.ThumbnailPath);
                }

                // Entries are matched by id or by path, so a duplicate entry pointing at the same
                // file is removed too.
                _videoStore.Videos.RemoveAll(item => item.Id == video.Id || item.Path == video.Path);
                // Save runs only after both file deletions succeed; if a delete throws, the store
                // entry is kept and the error is shown instead.
                _videoStore.Save();
                _activityStore.Add("video-delete", $"Da xoa video {video.Name}");
                RenderVideosPage();
                RenderRecentVideos();
                HydrateDiskSpace();
            }
            catch (Exception error)
            {
                VideosStatusText.Text = $"Khong xoa duoc video: {error.Message}";
            }
        }

        private async Task RefreshContactAsync()
        {
            try
            {
                // The response is not used directly; the cache is always reread afterwards, and on
                // any failure the previously cached contact data is still shown.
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
            // Settings are reloaded from storage so that values the API call wrote into the cache
            // are picked up.
            _settings.Load();
            JsonObject contact = _settings.Data["cachedContactData"] as JsonObject ?? new JsonObject();
            string website = FirstNonEmpty(contact, "website", "url", "site", "domain");
            string email = FirstNonEmpty(contact, "email", "support_email");
            string zalo = FirstNonEmpty(contact, "zalo", "zalo_url", "zalo_oa");
            string messenger = FirstNonEmpty(contact, "messenger", "messenger_url", "facebook", "facebook_url");
            // The website button is always visible because it falls back to the contact page URL
            // when the cache has no website.
            _contactWebsiteUrl = NormalizeWebsiteUrl(string.IsNullOrWhiteSpace(website) ? ContactPageUrl : website);
            _contactEmail = string.IsNullOrWhiteSpace(email) ? "support@vendor-portal.example" : email.Trim();
            _contactZaloUrl = NormalizeZaloUrl(zalo);
            _contactMessengerUrl = NormalizeMessengerUrl(messenger);

            ContactWebsiteButton.Visibility = Visibility.Visible;
            // Email and Messenger visibility follow the raw cached values, not the normalized
            // ones, because both normalizers fall back to a default and would never be empty.
            ContactEmailButton.Visibility = string.IsNullOrWhiteSpace(email) ? Visibility.Collapsed : Visibility.Visible;
            // Zalo visibility uses the normalized URL, which is empty when the value is neither an
            // http link nor contains any digit.
            ContactZaloButton.Visibility = string.IsNullOrWhiteSpace(_contactZaloUrl) ? Visibility.Collapsed : Visibility.Visible;
            ContactMessengerButton.Visibility = string.IsNullOrWhiteSpace(messenger) ? Visibility.Collapsed : Visibility.Visible;

            ContactWebsiteText.Text = DisplayWebsite(_contactWebsiteUrl);
            ContactEmailTextBlock.Text = _contactEmail;
            ContactZaloText.Text = "Nhắn tin Zalo";
            ContactMessengerText.Text = string.IsNullOrWhiteSpace(messenger) ? "Vendor Portal" : "Nhắn tin Messenger";
        }

        /// <summary>
        /// Keys are tried in order and the first non-blank value wins, so earlier keys take
        /// priority over alias keys.
        /// </summary>
        private static string FirstNonEmpty(JsonObject source, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value = GetStringProperty(source, key, "");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return "";
        }

        private static string NormalizeWebsiteUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "https://vendor-portal.example";
            }

            string trimmed = value.Trim();
            return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : $"https://{trimmed.TrimStart('/')}";
        }

        private static string NormalizeZaloUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            string trimmed = value.Trim();
            // Only the digits are kept for a phone-style value, e.g. "0901 234 567" becomes
            // "0901234567" before it is appended to the Zalo link.
            string digits = new(trimmed.Where(char.IsDigit).ToArray());
            if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(digits))
            {
                return "";
            }
            return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : $"https://zalo.me/{digits}";
        }

        private static string NormalizeMessengerUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "https://m.me/VendorPortal";
            }

            string trimmed = value.Trim();
            // Facebook links are returned unchanged, even without a scheme.
            if (trimmed.Contains("facebook.com", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
            return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : $"https://m.me/{trimmed.TrimStart('@', '/')}";
        }

        private static string DisplayWebsite(string url)
        {
            return url.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
                .TrimEnd('/');
        }

        private void ContactWebsite_Click(object sender, RoutedEventArgs e) => OpenExternal(_contactWebsiteUrl);

        private void ContactEmail_Click(object sender, RoutedEventArgs e) => OpenExternal("mailto:" + _contactEmail);

        private void ContactZalo_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_contactZaloUrl))
            {
                OpenExternal(_contactZaloUrl);
                return;
            }

            // With no Zalo URL, the button falls back to the website.
            OpenExternal(_contactWebsiteUrl);
        }

        private void ContactMessenger_Click(object sender, RoutedEventArgs e) => OpenExternal(_contactMessengerUrl);

        private void Renew_Click(object sender, RoutedEventArgs e) => OpenExternal(LicenseDashboardUrl);

        private void AdminAddDevice_Click(object sender, RoutedEventArgs e) => OpenExternal(LicenseDashboardUrl);

        /// <summary>
        /// The calls run in order so that the license list is current before a selected license is
        /// ensured and the cache is rendered; any failure stops the rest and shows the error.
        /// </summary>
        private async void RefreshAccount_Click(object sender, RoutedEventArgs e)
        {
            LicenseStatusText.Text = "Đang làm mới thông tin tài khoản và license...";
            try
            {
                await _api.MemberInfoAsync();
                await _api.MemberLicensesAsync();
                await EnsureSelectedLicenseAsync();
                HydrateAccountFromCache();
                _activityStore.Add("account", "Đã làm mới tài khoản");
            }
            catch (Exception error)
            {
                LicenseStatusText.Text = "Không làm mới được tài khoản: " + error.Message;
            }
        }

        private async void SelectLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // A button without a non-blank string Tag does nothing.
            if (sender is Button { Tag: string licenseKey } && !string.IsNullOrWhiteSpace(licenseKey))
            {
                await UseLicenseAsync(licenseKey);
            }
        }

        private async void ManualActivation_Click(object sender, RoutedEventArgs e)
        {
            // The account page is shown first so that the status text below is visible when this
            // is triggered from another page.
            if (AccountPage.Visibility != Visibility.Visible)
            {
                ShowPage(AccountPage);
            }

            string licenseKey = ManualLicenseKeyInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                licenseKey = _settings.GetString("selectedLicenseKey", "");
            }

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                LicenseStatusText.Text = "Nhập license hoặc nhấn Đổi license để lấy license từ tài khoản.";
                return;
            }

            LicenseStatusText.Text = "Đang kích hoạt license...";
            try
            {
                // An empty input box means the key came from the saved selection, so the manual
                // activation call is skipped and treated as successful; only the device activation
                // below runs in that case.
                JsonObject manual = string.IsNullOrWhiteSpace(ManualLicenseKeyInput.Text)
                    ? new JsonObject { ["success"] = true }
                    : await _api.LicenseActivateManualAsync(licenseKey);
                // Only an explicit false stops here; a missing "success" field falls through to
                // device activation.
                if (manual["success"]?.GetValue<bool>() == false)
                {
                    LicenseStatusText.Text = GetStringProperty(manual, "message", "Kích hoạt license thủ công thất bại.");
                    return;
                }

                JsonObject activate = await _api.LicenseActivateAsync(licenseKey, null);
                // Either an explicit success flag or a response the client judges valid counts as
                // activated; the follow-up check refreshes the cached license state before the
                // account view is rebuilt from cache.
                if ((activate["success"]?.GetValue<bool>() ?? false) || IxroVexApiClient.IsValidResponse(activate))
                {
                    await _api.LicenseCheckAsync(licenseKey);
                    _activityStore.Add("license", "Đã kích hoạt license");
                    HydrateAccountFromCache();
                    return;
                }

                LicenseStatusText.Text = GetStringProperty(activate, "message", "Thiết bị chưa kích hoạt được license.");
            }
            catch (Exception error)
            {
                LicenseStatusText.Text = "Không kích hoạt được license: " + error.Message;
            }
        }

        private async void ChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(AccountPage);
            LicenseStatusText.Text = "Đang tải danh sách license...";
            try
            {
                JsonObject response = await _api.MemberLicensesAsync();
                // Only licenses that are currently usable are offered; an empty list shows a
                // message and refreshes the account view without opening the dialog.
                List<JsonObject> licenses = IxroVexApiClient.GetLicensesNode(response)
                    .OfType<JsonObject>()
                    .Where(IsLicenseCurrentlyUsable)
                    .ToList();
                if (licenses.Count == 0)
                {
                    LicenseStatusText.Text = "Tài khoản chưa có license khả dụng.";
                    HydrateAccountFromCache();
                    return;
                }

                string selected = await ShowLicenseSelectionDialogAsync(licenses);
                // A blank result means the dialog was closed with the cancel button.
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    await UseLicenseAsync(selected);
                }
            }
            catch (Exception error)
            {
                LicenseStatusText.Text = "Không tải được license: " + error.Message;
            }
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e) => OpenExternal(BuyPackageUrl);

        private async Task UseLicenseAsync(string licenseKey)
        {
            LicenseStatusText.Text = "Đang đổi license và kiểm tra kích hoạt...";
            // The key is saved before any server call, so it stays selected even if the check or
            // activation below throws; the exception goes to the calling handler.
            _settings.SetString("selectedLicenseKey", licenseKey.Trim());
            _settings.Save();

            JsonObject check = await _api.LicenseCheckAsync(licenseKey);
            // Activation is retried only when the check failed because this device is not
            // registered; any other failure is left as is and reported through the activity text.
            if (!IxroVexApiClient.IsValidResponse(check) && IsDeviceNotRegistered(check))
            {
                await _api.LicenseActivateAsync(licenseKey, null);
                check = await _api.LicenseCheckAsync(licenseKey);
            }

            _activityStore.Add("license", IxroVexApiClient.IsValidResponse(check) ? "Đã đổi license" : "Đổi license cần kiểm tra lại");
            HydrateAccountFromCache();
        }

        /// <summary>
        /// Returns the key of the clicked license, or an empty string when the dialog is dismissed.
        /// The only dialog button is the cancel button; choosing a license hides the dialog from
        /// the row's click handler.
        /// </summary>
        private async Task<string> ShowLicenseSelectionDialogAsync(IReadOnlyList<JsonObject> licenses)
        {
            string selectedKey = "";
            ContentDialog dialog = new()
            {
                XamlRoot = XamlRoot,
                Title = "Chọn license",
                PrimaryButtonText = "Hủy",
                DefaultButton = ContentDialogButton.Primary
            };

            StackPanel panel = new() { Spacing = 10 };
            foreach (JsonObject license in licenses)
            {
                string key = GetStringProperty(license, "license_key", "");
                // The display code falls back to the license key when the license has no code.
                string code = GetStringProperty(license, "license_code", key);
                string status = IsLicenseCurrentlyUsable(license) ? "Còn sử dụng" : "Hết hạn";
                string expiry = FormatLicenseExpiry(license);
                string packageDays = GetLicenseDaysText(license);
                Button button = new()
                {
                    Tag = key,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(14, 12, 14, 12),
                    Background = new SolidColorBrush(Color.FromArgb(255, 248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Content = new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = code, Foreground = Accent(), FontWeight = FontWeights.SemiBold },
                            new TextBlock { Text = $"{status} - Còn lại {expiry}", Foreground = Mute(), FontSize = 12 },
                            new TextBlock { Text = $"Gói: {packageDays}", Foreground = Mute(), FontSize = 12 }
                        }
                    }
                };
                // The captured key is written before Hide, so ShowAsync has already returned with
                // the value set by the time the method reads selectedKey.
                button.Click += (_, _) =>
                {
                    selectedKey = key;
                    dialog.Hide();
                };
                panel.Children.Add(button);
            }

            dialog.Content = new ScrollViewer
            {
                Width = 520,
                MaxHeight = 520,
                VerticalScrollMode = ScrollMode.Auto,
                HorizontalScrollMode = ScrollMode.Disabled,
                Content = panel
            };

            await dialog.ShowAsync();
            return selectedKey;
        }
    }
}
