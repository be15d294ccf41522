/*
 * Builds parts of the main page's license and settings UI and decides the video recording quality.
 * The recording quality is the smallest of three limits: the user's choice rounded up to a fixed
 * step, a cap from the largest color-camera format the frame sources report, and a license cap
 * read from cached license data in settings. While _cameraReady is false, the camera limit is
 * MaxRecordingQuality, so it lowers nothing. LoadSettingsUi fills the controls from the settings
 * store. SaveSettings_Click writes them back, storing the already-capped quality, then
 * re-registers hotkeys and refreshes the home view. Every toast goes through one InfoBar whose
 * timer restarts on each call.
 */
using BraleDex.Services;
using Microsoft.UI;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Graphics.DirectX;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using BarcodeFormat = ZXing.BarcodeFormat;

namespace BraleDex;

public sealed partial class MainPage : Page
{
        /// <summary>
        /// Builds one row of the license list, with an icon tile in the auto-width column and two
        /// text lines in the star column. A missing license_key becomes "" before MaskLicenseKey
        /// sees it, and a missing status is shown as "active".
        /// </summary>
        private FrameworkElement CreateLicenseDialogItem(JsonObject license)
        {
            var key = GetStringProperty(license, "license_key", "");
            var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(255, 255, 247, 237)),
                Child = new FontIcon { FontFamily = new FontFamily("Segoe MDL2 Assets"), Glyph = "\uE8D7", Foreground = new SolidColorBrush(Color.FromArgb(255, 245, 158, 11)) }
            });

            var text = new StackPanel { Spacing = 4 };
            text.Children.Add(new TextBlock
            {
                Text = GetLicensePlanName(license) + " • " + MaskLicenseKey(key),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 17, 24, 39))
            });
            text.Children.Add(new TextBlock
            {
                Text = DisplayLicenseStatus(GetStringProperty(license, "status", "active")) + " • Hết hạn: " + DisplayDate(GetLicenseExpiryText(license)),
                Foreground = new SolidColorBrush(Color.FromArgb(255, 100, 116, 139)),
                FontSize = 12
            });

            // Without this, the text panel would stay in column 0 and overlap the icon tile.
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return grid;
        }
        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            // Opens the member profile page outside the app and records no activity, unlike
            // ChangePassword_Click, which logs an entry and stays in the app.
            OpenExternal("https://member-portal.example/member/dashboard/profile");
        }
        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            _activityStore.Add("account", "Mở đổi mật khẩu");
            ShowPage(AccountPage);
        }
        /// <summary>
        /// Writes the same message to three text elements. The ok flag only changes the badge text
        /// and the color of CameraStatusText; the other two keep their current color.
        /// </summary>
        private void SetCameraStatus(string message, bool ok)
        {
            CameraStatusText.Text = message;
            CameraFooterStatus.Text = message;
            CameraInlineStatus.Text = message;
            CameraStateBadge.Text = ok ? "Sẵn sàng" : "Cần kiểm tra";
            CameraStatusText.Foreground = new SolidColorBrush(ok
                ? Color.FromArgb(255, 74, 85, 104)
                : Color.FromArgb(255, 220, 38, 38));
        }
        /// <summary>
        /// Picks the format with the largest pixel area across all color sources, so depth or
        /// infrared sources never set the cap. For example, 1920x1080 (2,073,600 pixels) beats
        /// 1280x720. With no color format, the cap falls back to MaxRecordingQuality and the
        /// resolution text becomes the "not determined" string.
        /// </summary>
        private void UpdateCameraQualityLimits(IEnumerable<MediaFrameSource> sources)
        {
            var bestFormat = sources
                .Where(source => source.Info.SourceKind == MediaFrameSourceKind.Color)
                .SelectMany(source => source.SupportedFormats)
                .OrderByDescending(format => format.VideoFormat.Width * format.VideoFormat.Height)
                .FirstOrDefault();

            if (bestFormat is null)
            {
                _cameraMaxQuality = MaxRecordingQuality;
                _cameraMaxResolutionText = "chưa xác định";
                return;
            }

            var width = (int)bestFormat.VideoFormat.Width;
            var height = (int)bestFormat.VideoFormat.Height;
            _cameraMaxResolutionText = $"{width}x{height}";
            _cameraMaxQuality = ResolutionToQuality(width, height);
        }
        /// <summary>
        /// Either side can reach a step, so portrait and landscape sizes both count. Example:
        /// 2560x1080 has a short side below 1440, but its long side of 2560 gives 1440. 1366x768
        /// gives 720 through the short side, and 640x480 falls through to 480.
        /// </summary>
        private static int ResolutionToQuality(int width, int height)
        {
            var shortSide = Math.Min(width, height);
            var longSide = Math.Max(width, height);

            if (shortSide >= MaxRecordingQuality || longSide >= 3840) return MaxRecordingQuality;
            if (shortSide >= 1440 || longSide >= 2560) return 1440;
            if (shortSide >= 1080 || longSide >= 1920) return 1080;
            if (shortSide >= 720 || longSide >= 1280) return 720;
            return 480;
        }
        /// <summary>
        /// The as casts yield null when an entry is missing or holds another JSON kind. The
        /// resolver then derives the cap from whatever is present, plus the selected key.
        /// </summary>
        private int GetLicenseMaxQuality()
        {
            var cached = _settings.Data["cachedLicenseData"] as JsonObject;
            var list = _settings.Data["cachedLicensesData"] as JsonArray;
            var selectedKey = _settings.GetString("selectedLicenseKey", "");
            return LicenseQualityResolver.GetLicenseMaxQuality(cached, list, selectedKey);
        }
        /// <summary>
        /// Rounds up to the next supported step: 481 becomes 720, 900 becomes 1080, and anything
        /// above 1440 becomes MaxRecordingQuality. Zero and negative values still map to 480 but
        /// return false.
        /// </summary>
        private static bool NormalizeQuality(int value, out int quality)
        {
            quality = value switch
            {
                <= 480 => 480,
                <= 720 => 720,
                <= 1080 => 1080,
                <= 1440 => 1440,
                _ => MaxRecordingQuality,
            };
            return value > 0;
        }
        /// <summary>
        /// Example: a request of 1440, a ready camera capped at 1080 and a license capped at 720
        /// give an effective 720. The notice then names both reasons, joined by " và ". The notice
        /// is empty when nothing lowered the request.
        /// </summary>
        private (int Quality, string Notice) ResolveEffectiveVideoQuality()
        {
            var requested = _settings.GetInt("videoQuality", MaxRecordingQuality);
            NormalizeQuality(requested, out requested);
            var cameraLimit = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;
            var licenseLimit = GetLicenseMaxQuality();
            var effective = Math.Min(requested, Math.Min(cameraLimit, licenseLimit));

            var parts = new List<string>();
            if (requested > cameraLimit) parts.Add($"camera chỉ hỗ trợ tối đa {FormatQualityLabel(cameraLimit)}");
            if (requested > licenseLimit) parts.Add($"license chỉ cho phép {FormatQualityLabel(licenseLimit)}");

            return (effective, parts.Count == 0
                ? ""
                : $"Đã hạ xuống {FormatQualityLabel(effective)} vì {string.Join(" và ", parts)}.");
        }
        /// <summary>
        /// Steps below 1080 use the plain number, so 720 becomes "720p" and 480 becomes "480p".
        /// </summary>
        private static string FormatQualityLabel(int quality) => quality switch
        {
            >= MaxRecordingQuality => "4K 2160p",
            >= 1440 => "2K 1440p",
            >= 1080 => "FHD 1080p",
            _ => $"{quality}p",
        };
        /// <summary>
        /// The same ascending steps that NormalizeQuality can produce.
        /// </summary>
        private static int[] SupportedQualityValues => [480, 720, 1080, 1440, MaxRecordingQuality];
        /// <summary>
        /// 1440 has no preset of its own and falls into Uhd2160p. CreateRecordingProfile then
        /// overrides the preset's width and height with the exact target size.
        /// </summary>
        private static VideoEncodingQuality ToVideoQuality(int value) => value switch
        {
            <= 480 => VideoEncodingQuality.Wvga,
            <= 720 => VideoEncodingQuality.HD720p,
            <= 1080 => VideoEncodingQuality.HD1080p,
            _ => VideoEncodingQuality.Uhd2160p,
        };
        /// <summary>
        /// The stored bitrate is in megabits per second and is clamped to 5–200 before scaling. For
        /// example, 50 becomes 50,000,000 bits per second, and the 200 maximum still fits in an
        /// int.
        /// </summary>
        private MediaEncodingProfile CreateRecordingProfile(int quality)
        {
            var profile = MediaEncodingProfile.CreateMp4(ToVideoQuality(quality));
            var (width, height) = GetTargetResolution(quality);
            profile.Video.Width = width;
            profile.Video.Height = height;
            profile.Video.Bitrate = (uint)(Math.Clamp(_settings.GetInt("videoBitrate", 50), 5, 200) * 1_000_000);
            return profile;
        }
        /// <summary>
        /// Returns 16:9 frame sizes, for example 480 → 854x480 and 1440 → 2560x1440.
        /// </summary>
        private static (uint Width, uint Height) GetTargetResolution(int quality) => quality switch
        {
            <= 480 => (854, 480),
            <= 720 => (1280, 720),
            <= 1080 => (1920, 1080),
            <= 1440 => (2560, 1440),
            _ => (3840, 2160),
        };
        
        private async void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FolderPicker();
            // A desktop WinUI picker needs the owning window handle before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            picker.FileTypeFilter.Add("*");

            // Cancelling returns null and leaves the displayed path as it was. A chosen folder is
            // only persisted when settings are saved.
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                VideoPathDisplay.Text = folder.Path;
            }
        }
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // An empty NumberBox reports NaN, which would make the rounding and clamp below
            // meaningless, so saving stops here and focus returns to the box.
            if (!double.IsFinite(RetentionDaysInput.Value))
            {
                ShowToast("Thời gian lưu trữ không hợp lệ", "Nhập số ngày từ 1 đến 365.", false);
                RetentionDaysInput.Focus(FocusState.Programmatic);
                return;
            }

            // An empty or blank path display keeps the previously stored path instead of clearing
            // it.
            _settings.VideoPath = string.IsNullOrWhiteSpace(VideoPathDisplay.Text) ? _settings.VideoPath : VideoPathDisplay.Text;
            // Rounds, then clamps: 0.4 rounds to 0 and is clamped to 1, and 400 becomes 365.
            _settings.SetNumber("retentionDays", Math.Clamp((int)Math.Round(RetentionDaysInput.Value), 1, 365));
            var requestedQuality = GetSelectedTagInt(VideoQualitySelect, MaxRecordingQuality);
            NormalizeQuality(requestedQuality, out requestedQuality);
            var cameraLimit = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;
            var licenseLimit = GetLicenseMaxQuality();
            // Applies the same capping as ResolveEffectiveVideoQuality, but starts from the combo
            // box selection, so the stored value never exceeds the current camera or license cap.
            var effectiveQuality = Math.Min(requestedQuality, Math.Min(cameraLimit, licenseLimit));
            _settings.SetNumber("videoQuality", effectiveQuality);
            _settings.SetNumber("imageQuality", ImageQualitySlider.Value);
            _settings.SetString("videoFormat", "mp4");
            _settings.SetNumber("videoBitrate", (int)Math.Round(VideoBitrateSlider.Value));
            _settings.SetString("hotkeyStart", GetSelectedTagString(HotkeyStartSelect, " "));
            _settings.SetString("hotkeyStop", GetSelectedTagString(HotkeyStopSelect, "Enter"));
            // Treating an indeterminate (null) check state as true means only an explicit uncheck
            // turns these options off.
            _settings.SetBool("autoRecordOnScan", AutoRecordOnScanCheck.IsChecked != false);
            _settings.SetBool("startByButton", StartByButtonCheck.IsChecked != false);
            _settings.SetBool("startByHotkey", StartByHotkeyCheck.IsChecked != false);
            _settings.Save();
            _activityStore.Add("settings", "Đã lưu cài đặt");
            UpdateHotkeyBadges();
            // Existing hotkey registrations are removed before the newly saved keys are
            // registered.
            UnregisterCameraHotkeys();
            UpdateRegisteredCameraHotkeys();
            HydrateHome();
            SettingsStatusText.Text = "Đã lưu cài đặt";
            SettingsStatusText.Text = "";
            // The quality list is rebuilt first, so the capped value can be selected in the
            // refreshed list.
            UpdateVideoQualityOptions();
            SelectByTag(VideoQualitySelect, effectiveQuality.ToString());
            var message = requestedQuality == effectiveQuality
                ? "Các thay đổi đã được áp dụng."
                : $"Đã hạ chất lượng xuống {FormatQualityLabel(effectiveQuality)} theo camera/license hiện tại.";
            ShowToast("Đã lưu cài đặt", message, true);
        }
        /// <summary>
        /// Reloads the store and then fills each control. Defaults apply to missing keys: 30
        /// retention days, quality 0.9, bitrate 50, space to start, Enter to stop, and auto-record
        /// off.
        /// </summary>
        private void LoadSettingsUi()
        {
            _settings.Load();
            PopulateHotkeyComboBoxes();
            VideoPathDisplay.Text = _settings.VideoPath;
            RetentionDaysInput.Value = _settings.GetInt("retentionDays", 30);
            // The quality options must exist before SelectByTag can match the stored tag. The
            // stored value was already capped when saved, so it is not capped again here.
            UpdateVideoQualityOptions();
            SelectByTag(VideoQualitySelect, _settings.GetInt("videoQuality", MaxRecordingQuality).ToString());
            ImageQualitySlider.Value = _settings.GetDouble("imageQuality", 0.9);
            SelectByTag(VideoFormatSelect, _settings.GetString("videoFormat", "mp4"));
            VideoBitrateSlider.Value = _settings.GetInt("videoBitrate", 50);
            SelectByTag(HotkeyStartSelect, _settings.GetString("hotkeyStart", " "));
            SelectByTag(HotkeyStopSelect, _settings.GetString("hotkeyStop", "Enter"));
            AutoRecordOnScanCheck.IsChecked = _settings.GetBool("autoRecordOnScan", false);
            StartByButtonCheck.IsChecked = _settings.GetBool("startByButton", true);
            StartByHotkeyCheck.IsChecked = _settings.GetBool("startByHotkey", true);
            SettingsStatusText.Text = "";
            UpdateSliderLabels();
            UpdateHotkeyBadges();
        }
        /// <summary>
        /// Both sliders share one label refresh, which keeps their displayed values in step with
        /// the thumbs.
        /// </summary>
        private void ImageQuality_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateSliderLabels();
        private void VideoBitrate_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateSliderLabels();
        private void ShowToast(string title, string message, bool success)
        {
            // Stopping before starting restarts the countdown, so a new toast gets the full
            // interval instead of whatever time an earlier toast had left.
            _toastTimer.Stop();
            ToastNotification.Title = title;
            ToastNotification.Message = message;
            ToastNotification.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            ToastNotification.IsOpen = true;
            _toastTimer.Start();
        }
}
