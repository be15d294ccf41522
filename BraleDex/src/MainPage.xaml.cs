/*
 * Code-behind for the app's main page covering account and license actions, contact links, camera
 * and recording quality, the video folder and the settings screen. Recording quality is capped in
 * three places (saving settings, the quality combo box and ResolveEffectiveVideoQuality) by the
 * same rule: the smaller of the wanted tier, the camera's tier and the license's tier. The video
 * folder is found by trying the configured root first and then a fallback folder under Documents.
 * A folder counts as usable only after a probe file has been written to it and deleted. Saving
 * settings persists every control value, waits for the first video-store load to finish, reloads
 * the store off the UI thread, and then rebuilds the hotkey and quality UI.
 */
using BraleDex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using Windows.UI;
using Windows.Storage;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using WinRT.Interop;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Keys are tried in the given order, and the first value that is not blank is returned as
    /// GetStringProperty gives it. For example, with keys ("phone", "hotline"), phone set to "  "
    /// and hotline set to "0901", the result is "0901". The result is "" when no key has a usable
    /// value or when no keys are passed.
    /// </summary>
    private static string FirstNonEmpty(JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = GetStringProperty(source, key);
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return "";
    }

    private static string NormalizeWebsiteUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "https://vendor.example";
        var trimmed = value.Trim();
        return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? trimmed : "https://" + trimmed.TrimStart('/');
    }

    /// <summary>
    /// A value starting with "http" is kept as it is. Otherwise only its digits are kept and
    /// appended to the Zalo base, so "090 123-4567" becomes the base plus "0901234567". Input with
    /// no digits returns "", which makes ContactZalo_Click fall back to the website.
    /// </summary>
    private static string NormalizeZaloUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var trimmed = value.Trim();
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(digits)) return "";
        return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? trimmed : "https://zalo.me/" + digits;
    }

    private static string NormalizeMessengerUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "https://m.me/ExampleVendorPage";
        var trimmed = value.Trim();
        if (trimmed.Contains("facebook.com", StringComparison.OrdinalIgnoreCase)) return trimmed;
        return trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : "https://m.me/" + trimmed.TrimStart('@', '/');
    }

    private static string DisplayWebsite(string url)
    {
        return url
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');
    }

    private void ContactWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal(_contactWebsiteUrl);
    }

    private void ContactEmail_Click(object sender, RoutedEventArgs e)
    {
        // The address is joined without encoding, so an empty _contactEmail opens a bare
        // "mailto:".
        OpenExternal("mailto:" + _contactEmail);
    }

    private void ContactZalo_Click(object sender, RoutedEventArgs e)
    {
        // A blank Zalo URL, which is what NormalizeZaloUrl returns for input without digits, opens
        // the website instead.
        OpenExternal(string.IsNullOrWhiteSpace(_contactZaloUrl) ? _contactWebsiteUrl : _contactZaloUrl);
    }

    private void ContactMessenger_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal(_contactMessengerUrl);
    }

    /// <summary>
    /// Renew and AdminAddDevice both open the same license dashboard.
    /// </summary>
    private void Renew_Click(object sender, RoutedEventArgs e) => OpenExternal(LicenseDashboardUrl);

    private void AdminAddDevice_Click(object sender, RoutedEventArgs e) => OpenExternal(LicenseDashboardUrl);

    /// <summary>
    /// The calls run in order, and HydrateAccountFromCache runs only after all three have
    /// completed. Any failure stops the sequence, shows the exception message in the status text
    /// and skips the activity entry. Because this is an async void handler, catching here keeps
    /// exceptions from escaping it.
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
        catch (Exception ex) { LicenseStatusText.Text = "Không làm mới được tài khoản: " + ex.Message; }
    }

    private async void SelectLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // The license key travels in the button's Tag. A sender that is not a Button, or that has
        // a blank tag, is ignored.
        if ((sender as Button)?.Tag is string licenseKey && !string.IsNullOrWhiteSpace(licenseKey))
            await UseLicenseAsync(licenseKey);
    }

    /// <summary>
    /// The key comes from the text box, or from the saved selectedLicenseKey when the box is empty.
    /// With no key from either place the method stops and shows a hint. When a key was typed, the
    /// manual activation runs before the normal activation and license check.
    /// </summary>
    private async void ManualActivation_Click(object sender, RoutedEventArgs e)
    {
        if (AccountPage.Visibility != Visibility.Visible) ShowPage(AccountPage);
        var licenseKey = ManualLicenseKeyInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey)) licenseKey = _settings.GetString("selectedLicenseKey");
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            LicenseStatusText.Text = "Nhập license hoặc nhấn Đổi license để lấy license từ tài khoản.";
            return;
        }
        LicenseStatusText.Text = "Đang kích hoạt license...";
        try
        {
            // With an empty box the manual step is skipped by building a success result, so only
            // LicenseActivateAsync runs, using the saved key.
            var manualResult = string.IsNullOrWhiteSpace(ManualLicenseKeyInput.Text)
                ? new JsonObject { ["success"] = true }
                : await _api.LicenseActivateManualAsync(licenseKey);
            // Only an explicit false stops here. A missing "success" yields null, which is treated
            // as not failed. A non-boolean value makes GetValue throw, and the catch below reports
            // it.
            if (manualResult["success"]?.GetValue<bool>() == false)
            {
                LicenseStatusText.Text = GetStringProperty(manualResult, "message", "Kích hoạt license thủ công thất bại.");
                return;
            }
            var activation = await _api.LicenseActivateAsync(licenseKey);
            // Activation counts as done if "success" is true or if the client's IsValidResponse
            // accepts the reply. The follow-up check then runs before the UI is rebuilt.
            if (activation["success"]?.GetValue<bool>() == true || IxroVexApiClient.IsValidResponse(activation))
            {
                await _api.LicenseCheckAsync(licenseKey);
                _activityStore.Add("license", "Đã kích hoạt license");
                HydrateAccountFromCache();
                return;
            }
            LicenseStatusText.Text = GetStringProperty(activation, "message", "Thiết bị chưa kích hoạt được license.");
        }
        catch (Exception ex) { LicenseStatusText.Text = "Không kích hoạt được license: " + ex.Message; }
    }

    private async void ChangeLicense_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(AccountPage);
        LicenseStatusText.Text = "Đang tải danh sách license...";
        try
        {
            // Only JsonObject entries that pass IsLicenseCurrentlyUsable are offered. Other node
            // types in the array are dropped silently.
            var licenses = IxroVexApiClient.GetLicensesNode(await _api.MemberLicensesAsync())
                .OfType<JsonObject>()
                .Where(IsLicenseCurrentlyUsable)
                .ToList();
            if (licenses.Count == 0)
            {
                HydrateAccountFromCache();
                LicenseStatusText.Text = "Tài khoản chưa có license khả dụng.";
                return;
            }

            // A blank result, for example from cancelling the dialog, leaves the current license
            // unchanged.
            var selectedKey = await ShowLicenseSelectionDialogAsync(licenses);
            if (!string.IsNullOrWhiteSpace(selectedKey))
                await UseLicenseAsync(selectedKey);
        }
        catch (Exception ex) { LicenseStatusText.Text = "Không tải được license: " + ex.Message; }
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e) => OpenExternal(BuyPackageUrl);

    /// <summary>
    /// The trimmed key is saved before any network call, so the choice stays stored even if the
    /// check fails. If the check is invalid and says the device is not registered, the method
    /// activates once and checks once more; there are no further retries. The activity text records
    /// whether the final check passed.
    /// </summary>
    private async Task UseLicenseAsync(string licenseKey)
    {
        LicenseStatusText.Text = "Đang đổi license và kiểm tra kích hoạt...";
        _settings.SetString("selectedLicenseKey", licenseKey.Trim());
        _settings.Save();
        var check = await _api.LicenseCheckAsync(licenseKey);
        if (!IxroVexApiClient.IsValidResponse(check) && IsDeviceNotRegistered(check))
        {
            await _api.LicenseActivateAsync(licenseKey);
            check = await _api.LicenseCheckAsync(licenseKey);
        }
        _activityStore.Add("license", IxroVexApiClient.IsValidResponse(check) ? "Đã đổi license" : "Đổi license cần kiểm tra lại");
        HydrateAccountFromCache();
    }

    /// <summary>
    /// Builds one row for the license picker: a fixed 44-pixel icon in an auto-width column, and
    /// two text lines in the star column. The first line shows the plan name and the masked key.
    /// The second shows the status, taking "active" when the field is missing, and the expiry date.
    /// </summary>
    private FrameworkElement CreateLicenseDialogItem(JsonObject license)
    {
        var key = GetStringProperty(license, "license_key");
        var panel = new Grid
        {
            ColumnSpacing = 14,
            Padding = new Thickness(8)
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconBox = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 247, 237))
        };
        iconBox.Child = new FontIcon
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Glyph = "\uE8D7",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11))
        };
        panel.Children.Add(iconBox);

        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock
        {
            Text = $"{GetLicensePlanName(license)} • {MaskLicenseKey(key)}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 24, 39))
        });
        text.Children.Add(new TextBlock
        {
            Text = DisplayLicenseStatus(GetStringProperty(license, "status", "active")) + " • Hết hạn: " + DisplayDate(GetLicenseExpiryText(license)),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139)),
            FontSize = 12
        });
        // The text stack goes into column 1. Without this it would overlap the icon in column 0.
        Grid.SetColumn(text, 1);
        panel.Children.Add(text);
        return panel;
    }

    private void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        // Profile edits happen on the web dashboard, not inside the app.
        OpenExternal("https://vendor.example/member/dashboard/profile");
    }

    /// <summary>
    /// Only records the activity and shows the account page.
    /// </summary>
    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        _activityStore.Add("account", "Mở đổi mật khẩu");
        ShowPage(AccountPage);
    }

    /// <summary>
    /// The same message goes to three text targets. A stateLabel, if given, overrides the badge
    /// text that ok would otherwise pick. Only CameraStatusText changes colour between ok and not
    /// ok.
    /// </summary>
    private void SetCameraStatus(string message, bool ok, string? stateLabel = null)
    {
        CameraStatusText.Text = message;
        CameraFooterStatus.Text = message;
        CameraInlineStatus.Text = message;
        CameraStateBadge.Text = stateLabel ?? (ok ? "Sẵn sàng" : "Cần kiểm tra");
        CameraStatusText.Foreground = new SolidColorBrush(ok ? Windows.UI.Color.FromArgb(255, 74, 85, 104) : Windows.UI.Color.FromArgb(255, 220, 38, 38));
    }

    /// <summary>
    /// Among color sources only, the format with the largest pixel area wins. For example, a camera
    /// offering 1280x720 and 1920x1080 gives "1920x1080" and tier 1080. With no color format, the
    /// camera limit falls back to MaxRecordingQuality and the resolution text reads as unknown.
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
    /// A frame qualifies for a tier if either its short side or its long side reaches that tier's
    /// threshold, so orientation does not matter. 1080x1920 gives 1080. An ultrawide 2560x1080
    /// gives 1440 through its long side. 640x480 gives 480.
    /// </summary>
    private static int ResolutionToQuality(int width, int height)
    {
        var shortSide = Math.Min(width, height);
        var longSide = Math.Max(width, height);
        if (shortSide >= 2160 || longSide >= 3840) return 2160;
        if (shortSide >= 1440 || longSide >= 2560) return 1440;
        if (shortSide >= 1080 || longSide >= 1920) return 1080;
        if (shortSide >= 720 || longSide >= 1280) return 720;
        return 480;
    }

    /// <summary>
    /// Cached values that are missing, or not of the expected JSON type, reach the resolver as null
    /// through the "as" casts.
    /// </summary>
    private int GetLicenseMaxQuality()
    {
        return LicenseQualityResolver.GetLicenseMaxQuality(
            _settings.Data["cachedLicenseData"] as JsonObject,
            _settings.Data["cachedLicensesData"] as JsonArray,
            _settings.GetString("selectedLicenseKey"));
    }

    /// <summary>
    /// Rounds up to the next supported tier: 500 becomes 720, 1081 becomes 1440 and 3000 becomes
    /// 2160. Zero or a negative value maps to 480 and returns false; the callers in this class
    /// ignore the return value.
    /// </summary>
    private static bool NormalizeQuality(int value, out int quality)
    {
        quality = value switch
        {
            <= 480 => 480,
            <= 720 => 720,
            <= 1080 => 1080,
            <= 1440 => 1440,
            _ => 2160
        };
        return value > 0;
    }

    /// <summary>
    /// The camera limit applies only once _cameraReady is set; before that MaxRecordingQuality
    /// stands in. Example: wanted 2160, camera 1080, license 1440 gives effective 1080 and a
    /// message naming both the camera and the license. Wanted 720 with the same limits gives 720
    /// and an empty message.
    /// </summary>
    private (int quality, string capReason) ResolveEffectiveVideoQuality()
    {
        var desired = _settings.GetInt("videoQuality", MaxRecordingQuality);
        NormalizeQuality(desired, out desired);
        var cameraMax = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;
        var licenseMax = GetLicenseMaxQuality();
        var effective = Math.Min(desired, Math.Min(cameraMax, licenseMax));
        var reasons = new List<string>();
        if (desired > cameraMax) reasons.Add("camera chỉ hỗ trợ tối đa " + FormatQualityLabel(cameraMax));
        if (desired > licenseMax) reasons.Add("license chỉ cho phép " + FormatQualityLabel(licenseMax));
        return (effective, reasons.Count == 0 ? "" : $"Đã hạ xuống {FormatQualityLabel(effective)} vì {string.Join(" và ", reasons)}.");
    }

    /// <summary>
    /// Tiers from 1080 up get named labels. Lower values print as the number plus "p", so 720 gives
    /// "720p".
    /// </summary>
    private static string FormatQualityLabel(int quality) => quality switch
    {
        >= 2160 => "4K 2160p",
        >= 1440 => "2K 1440p",
        >= 1080 => "FHD 1080p",
        _ => $"{quality}p"
    };

    /// <summary>
    /// Because the property is expression-bodied, each read returns a new array.
    /// </summary>
    private static int[] SupportedQualityValues => [480, 720, 1080, 1440, 2160];

    /// <summary>
    /// Maps a tier to an MP4 encoding preset, where 1440 and above use the Uhd2160p preset. The
    /// frame size is overwritten afterwards in CreateRecordingProfile.
    /// </summary>
    private static VideoEncodingQuality ToVideoQuality(int value)
    {
        return value switch
        {
            <= 480 => VideoEncodingQuality.Wvga,
            <= 720 => VideoEncodingQuality.HD720p,
            <= 1080 => VideoEncodingQuality.HD1080p,
            <= 1440 => VideoEncodingQuality.Uhd2160p,
            _ => VideoEncodingQuality.Uhd2160p
        };
    }

    private MediaEncodingProfile CreateRecordingProfile(int quality)
    {
        var profile = MediaEncodingProfile.CreateMp4(ToVideoQuality(quality));
        var (width, height) = GetTargetResolution(quality);
        profile.Video.Width = width;
        profile.Video.Height = height;
        // The setting is in Mbps, clamped to between 5 and 200 and converted to bits per second.
        // 50 gives 50,000,000, and 300 is capped at 200,000,000, which fits in a uint.
        profile.Video.Bitrate = (uint)(Math.Clamp(_settings.GetInt("videoBitrate", 50), 5, 200) * 1_000_000);
        return profile;
    }

    /// <summary>
    /// Every tier is 16:9. 480p uses 854 pixels wide to keep that ratio.
    /// </summary>
    private static (uint width, uint height) GetTargetResolution(int quality) => quality switch
    {
        <= 480 => (854, 480),
        <= 720 => (1280, 720),
        <= 1080 => (1920, 1080),
        <= 1440 => (2560, 1440),
        _ => (3840, 2160)
    };

    /// <summary>
    /// The picker must be bound to the window handle before it is shown, and it needs a "*" filter.
    /// The choice is only placed in VideoPathDisplay and the settings object; it is saved to disk
    /// when SaveSettings_Click or a folder lookup calls Save.
    /// </summary>
    private async void SelectFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker();
        InitializeWithWindow.Initialize(picker, _windowHandle);
        picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add("*");
        var folder = await picker.PickSingleFolderAsync();
        if (folder is not null)
        {
            // A folder without a rooted path cannot be used by path, so only its name is shown.
            var displayPath = HasPickerPathAccess(folder.Path) ? folder.Path : folder.Name;
            VideoPathDisplay.Text = displayPath;
            _settings.VideoPath = displayPath;
        }
    }

    /// <summary>
    /// The name is rejected if it is empty, "." or "..", or contains characters not allowed in file
    /// names, so the result is always one level directly under the parent. Candidate parents are
    /// the resolved root and the fallback under Documents, removing duplicates. For each one the
    /// method makes sure the subfolder exists, then proves it can be written with a probe file. The
    /// first parent that passes is stored and returned.
    /// </summary>
    private async Task<StorageFolder> GetVideoSubfolderAsync(string folderName)
    {
        var normalized = folderName.Trim();
        if (normalized.Length == 0
            || string.Equals(normalized, ".", StringComparison.Ordinal)
            || string.Equals(normalized, "..", StringComparison.Ordinal)
            || normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new IOException("Tên thư mục video không hợp lệ.");
        }

        var configuredFolder = (await GetVideoRootFolderAsync()).Path;
        var fallbackFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "IxroVex_Videos");
        // If the root has already fallen back to the Documents folder, only one candidate remains.
        var candidateFolders = PathsEqual(configuredFolder, fallbackFolder)
            ? [configuredFolder]
            : new[] { configuredFolder, fallbackFolder };

        Exception? lastAccessError = null;
        foreach (var parentFolder in candidateFolders)
        {
            var subfolderPath = Path.Combine(parentFolder, normalized);
            try
            {
                // Directory.Exists can report false for a folder the process cannot see directly,
                // so opening it as a StorageFolder is tried too.
                var parentExists = Directory.Exists(parentFolder)
                    || await IsAccessibleFolderAsync(parentFolder);
                var subfolderExists = false;
                if (parentExists)
                {
                    Directory.CreateDirectory(subfolderPath);
                    subfolderExists = Directory.Exists(subfolderPath);
                }
                else if (HasPickerPathAccess(parentFolder))
                {
                    var picker = new Windows.Storage.Pickers.FolderPicker();
                    InitializeWithWindow.Initialize(picker, _windowHandle);
                    picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                    picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
                    picker.FileTypeFilter.Add("*");
                    var parentFolderAccess = await picker.PickSingleFolderAsync();
                    if (parentFolderAccess is not null && PathsEqual(parentFolderAccess.Path, parentFolder))
                    {
                        try
                        {
                            var parentStorage = await StorageFolder.GetFolderFromPathAsync(parentFolderAccess.Path);
                            await parentStorage.CreateFolderAsync(normalized, CreationCollisionOption.OpenIfExists);
                            subfolderExists = Directory.Exists(subfolderPath);
                        }
                        catch (Exception createFolderError)
                        {
                            throw new IOException(
                                "Không tạo được thư mục video trong thư mục được chọn. "
                                + "Hãy chọn thư mục Documents khác hoặc thư mục IxroVex_Videos có quyền ghi.",
                                createFolderError);
                        }
                    }
                }

                var finalSubfolder = await StorageFolder.GetFolderFromPathAsync(subfolderPath);
                // A GUID in "N" format (32 hex digits) makes the probe name unique. FailIfExists
                // makes the create call itself the write test, and the file is deleted straight
                // away.
                var probeName = ".ixrovex-" + Guid.NewGuid().ToString("N");
                var probePath = Path.Combine(subfolderPath, probeName);
                await finalSubfolder.CreateFileAsync(probeName, CreationCollisionOption.FailIfExists);
                File.Delete(probePath);
                _videoFolderPath = subfolderPath;
                // The parent, not the subfolder, is saved as VideoPath, so later calls resolve the
                // same root again.
                _settings.VideoPath = parentFolder;
                _settings.Save();
                // The user is told when the fallback parent was used or when the subfolder could
                // not be confirmed beforehand.
                if (!PathsEqual(parentFolder, configuredFolder) || !subfolderExists)
                {
                    VideoPathDisplay.Text = parentFolder;
                    ShowToast("Đã chuyển thư mục video",
                        "Đã lưu đủ năm ngày truy vấn trong thư mục có quyền ghi.", true);
                }
                return finalSubfolder;
            }
            catch (Exception ex) when (ex is not IOException)
            {
                lastAccessError = ex;
                if (!PathsEqual(parentFolder, fallbackFolder))
                {
                    continue;
                }

                throw new IOException(
                    "Không ghi được vào thư mục video đã cấu hình. Chọn lại Documents hoặc Desktop trong Cài đặt.",
                    ex);
            }
        }

        throw new IOException("Không truy cập được thư mục video đã cấu hình.", lastAccessError);
    }

    private string GetConfiguredVideoRootPath() => _settings.VideoPath;

    // A picked folder can be used by path only when it is a real rooted file-system folder.
    private static bool HasPickerPathAccess(string path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path);

    /// <summary>
    /// Any exception counts as "not accessible"; the error itself is discarded.
    /// </summary>
    private static async Task<bool> IsAccessibleFolderAsync(string path)
    {
        try
        {
            await StorageFolder.GetFolderFromPathAsync(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that already exists. The first candidate
    /// that works is written to settings and saved on every call, so a configured path that fails
    /// is replaced by the fallback for good. An empty configured path throws inside CreateDirectory
    /// and falls through to the Documents folder.
    /// </summary>
    private async Task<StorageFolder> GetVideoRootFolderAsync()
    {
        var configuredPath = GetConfiguredVideoRootPath();
        var fallbackPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "IxroVex_Videos");
        var candidates = PathsEqual(configuredPath, fallbackPath)
            ? new[] { configuredPath }
            : new[] { configuredPath, fallbackPath };

        Exception? lastError = null;
        foreach (var candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                _settings.VideoPath = candidate;
                _settings.Save();
                return await StorageFolder.GetFolderFromPathAsync(candidate);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        throw new IOException("Không tạo được thư mục video mặc định.", lastError);
    }

    /// <summary>
    /// Both paths are made absolute, trailing separators are stripped, and the comparison ignores
    /// case. So "C:\Videos\" equals "c:\videos". A path that cannot be resolved, such as an empty
    /// string, makes the method return false.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // A blank NumberBox reports NaN, which cannot be rounded into a valid day count, so saving
        // stops and focus returns to the box.
        if (!double.IsFinite(RetentionDaysInput.Value))
        {
            ShowToast("Thời gian lưu trữ không hợp lệ",
                "Nhập số ngày từ 1 đến 365.", false);
            RetentionDaysInput.Focus(FocusState.Programmatic);
            return;
        }
        // A blank display keeps the current VideoPath rather than clearing it.
        _settings.VideoPath = string.IsNullOrWhiteSpace(VideoPathDisplay.Text) ? _settings.VideoPath : VideoPathDisplay.Text;
        // Rounds and then clamps to between 1 and 365. 0.4 rounds to 0 and becomes 1, and 400
        // becomes 365.
        _settings.SetNumber("retentionDays", Math.Clamp((int)Math.Round(RetentionDaysInput.Value), 1, 365));
        var selectedQuality = GetSelectedTagInt(VideoQualitySelect, MaxRecordingQuality);
        NormalizeQuality(selectedQuality, out selectedQuality);
        var cameraMax = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;
        var licenseMax = GetLicenseMaxQuality();
        // Uses the same min rule as ResolveEffectiveVideoQuality, so the stored quality never
        // exceeds the current limits. For example, choosing 2160 with a 1080 license saves 1080,
        // and the toast reports the reduction.
        var allowedQuality = Math.Min(selectedQuality, Math.Min(cameraMax, licenseMax));
        _settings.SetNumber("videoQuality", allowedQuality);
        _settings.SetNumber("imageQuality", ImageQualitySlider.Value);
        _settings.SetString("videoFormat", "mp4");
        _settings.SetNumber("videoBitrate", (int)Math.Round(VideoBitrateSlider.Value));
        _settings.SetString("hotkeyStart", GetSelectedTagString(HotkeyStartSelect, " "));
        _settings.SetString("hotkeyStop", GetSelectedTagString(HotkeyStopSelect, "Enter"));
        // `!= false` treats an indeterminate check box as on for these three settings. The
        // timestamp setting uses `== true`, so indeterminate means off there.
        _settings.SetBool("autoRecordOnScan", AutoRecordOnScanCheck.IsChecked != false);
        _settings.SetBool("startByButton", StartByButtonCheck.IsChecked != false);
        _settings.SetBool("startByHotkey", StartByHotkeyCheck.IsChecked != false);
        _settings.SetBool("showVideoTimestamp", ShowVideoTimestampCheck.IsChecked == true);
        _settings.Save();
        Exception? videoRefreshError = null;
        // The button stays disabled while reloading and is turned back on in finally, so a second
        // save cannot start a reload that overlaps this one.
        SaveSettingsButton.IsEnabled = false;
        try
        {
            // Waiting for the first load prevents a reload from racing the initial Load. A load
            // error is kept and shown in the toast instead of stopping the rest of the save.
            await _initialVideoLoadTask;
            await ReloadVideoStoreAsync();
            _visibleVideoLimit = VideoPageSize;
        }
        catch (Exception refreshError)
        {
            videoRefreshError = refreshError;
        }
        finally
        {
            SaveSettingsButton.IsEnabled = true;
        }
        _activityStore.Add("settings", "Đã lưu cài đặt");
        UpdateHotkeyBadges();
        // Old hotkey registrations are removed before the new ones are registered from the
        // settings just saved.
        UnregisterCameraHotkeys();
        UpdateRegisteredCameraHotkeys();
        HydrateHome();
        SettingsStatusText.Text = "Đã lưu cài đặt";
        SettingsStatusText.Text = "";
        // Options are rebuilt before the saved tier is reselected, so the items reflect the
        // current camera and license limits.
        UpdateVideoQualityOptions();
        SelectByTag(VideoQualitySelect, allowedQuality.ToString());
        var qualityMessage = selectedQuality == allowedQuality
            ? "Các thay đổi đã được áp dụng."
            : "Đã hạ chất lượng xuống " + FormatQualityLabel(allowedQuality) + " theo camera/license hiện tại.";
        ShowToast("Đã lưu cài đặt", videoRefreshError?.Message ?? qualityMessage, videoRefreshError is null);
    }

    /// <summary>
    /// The store is created without loading, so the index, recovery and retention run here, off
    /// the UI thread. Errors reach whoever awaits _initialVideoLoadTask.
    /// </summary>
    private async Task LoadInitialVideoStoreAsync()
    {
        // Load and metrics run off the UI thread. _videoStoreLoaded is set only after both
        // succeed, so a failed load leaves it unchanged.
        await Task.Run(() =>
        {
            _videoStore.Load();
            RefreshVideoMetrics();
        });
        _videoStoreLoaded = true;
    }

    /// <summary>
    /// Reloads after the settings are saved, since the folder and retention may have changed.
    /// It runs the same off-thread load as the first one. Errors reach the caller.
    /// </summary>
    private async Task ReloadVideoStoreAsync()
    {
        // The flag stays true for the whole reload and is cleared in finally, even when loading or
        // rendering throws.
        _isRefreshingVideos = true;
        try
        {
            await LoadInitialVideoStoreAsync();
            RenderVideosPage();
            RenderRecentVideos();
        }
        finally
        {
            _isRefreshingVideos = false;
        }
    }

    private void RefreshVideoMetrics()
    {
        _totalVideoBytes = CalculateTotalVideoBytes();
    }

    /// <summary>
    /// Adds one file's size without rescanning. A missing file adds nothing, and I/O or access
    /// errors are ignored.
    /// </summary>
    private void AddVideoSizeToMetrics(string path)
    {
        try
        {
            if (File.Exists(path)) _totalVideoBytes += new FileInfo(path).Length;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sums the sizes of stored videos whose files still exist. A file that cannot be read is
    /// skipped instead of failing the whole total.
    /// </summary>
    private long CalculateTotalVideoBytes()
    {
        long total = 0;
        foreach (var video in _videoStore.Videos)
        {
            try { if (File.Exists(video.Path)) total += new FileInfo(video.Path).Length; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return total;
    }

    private void LoadSettingsUi()
    {
        // Settings are loaded first, and the hotkey combo boxes are filled before SelectByTag
        // runs. Without items, SelectByTag would find no match and leave nothing selected.
        _settings.Load();
        PopulateHotkeyComboBoxes();
        VideoPathDisplay.Text = _settings.VideoPath;
        // Defaults when unset: 30 retention days, 0.9 image quality, 50 Mbps, space to start and
        // Enter to stop.
        RetentionDaysInput.Value = _settings.GetInt("retentionDays", 30);
        UpdateVideoQualityOptions();
        SelectByTag(VideoQualitySelect, _settings.GetInt("videoQuality", MaxRecordingQuality).ToString());
        ImageQualitySlider.Value = _settings.GetDouble("imageQuality", 0.9);
        SelectByTag(VideoFormatSelect, _settings.GetString("videoFormat", "mp4"));
        VideoBitrateSlider.Value = _settings.GetInt("videoBitrate", 50);
        SelectByTag(HotkeyStartSelect, _settings.GetString("hotkeyStart", " "));
        SelectByTag(HotkeyStopSelect, _settings.GetString("hotkeyStop", "Enter"));
        AutoRecordOnScanCheck.IsChecked = _settings.GetBool("autoRecordOnScan");
        StartByButtonCheck.IsChecked = _settings.GetBool("startByButton", true);
        StartByHotkeyCheck.IsChecked = _settings.GetBool("startByHotkey", true);
        ShowVideoTimestampCheck.IsChecked = _settings.GetBool("showVideoTimestamp");
        SettingsStatusText.Text = "";
        UpdateSliderLabels();
        UpdateHotkeyBadges();
    }

    private void ImageQuality_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateSliderLabels();
    private void VideoBitrate_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateSliderLabels();

    private void ShowToast(string title, string message, bool success)
    {
        // Stopping before starting restarts the countdown, so each new toast gets the full display
        // time.
        _toastTimer.Stop();
        ToastNotification.Title = title;
        ToastNotification.Message = message;
        ToastNotification.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        ToastNotification.IsOpen = true;
        _toastTimer.Start();
    }
    private void ToastTimer_Tick(object? sender, object e)
    {
        // Closes the toast after one tick; the timer does not repeat.
        _toastTimer.Stop();
        ToastNotification.IsOpen = false;
    }
    /// <summary>
    /// The null checks cover ValueChanged firing before the label elements exist. A value of 0.9
    /// shows as "90%", and 49.6 Mbps shows as "50 Mbps".
    /// </summary>
    private void UpdateSliderLabels()
    {
        if (ImageQualityValue != null)
        {
            ImageQualityValue.Text = $"{Math.Round(ImageQualitySlider.Value * 100)}%";
        }

        if (VideoBitrateValue != null)
        {
            VideoBitrateValue.Text = $"{Math.Round(VideoBitrateSlider.Value)} Mbps";
        }
    }
    private void UpdateHotkeyBadges()
    {
        // Settings are reloaded from storage so the badges reflect what was last saved. When
        // recording hotkeys cannot be used, both badges show the off text with grey styling.
        _settings.Load();
        if (CanUseRecordingHotkeys())
        {
            StartHotkeyBadgeText.Text = FormatHotkey(_settings.GetString("hotkeyStart", " "));
            StartHotkeyBadgeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 146, 64, 14));
            StartHotkeyBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            StartHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 253, 215, 170));

            StopHotkeyBadgeText.Text = FormatHotkey(_settings.GetString("hotkeyStop", "Enter"));
            StopHotkeyBadgeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 153, 27, 27));
            StopHotkeyBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            StopHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 254, 202, 202));
        }
        else
        {
            StartHotkeyBadgeText.Text = "Tắt";
            StartHotkeyBadgeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 156, 163, 175));
            StartHotkeyBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(255, 243, 244, 246));
            StartHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 209, 213, 219));

            StopHotkeyBadgeText.Text = "Tắt";
            StopHotkeyBadgeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 156, 163, 175));
            StopHotkeyBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(255, 243, 244, 246));
            StopHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 209, 213, 219));
        }
    }

    private void UpdateVideoQualityOptions()
    {
        // The current combo selection is preferred. The saved setting is used only when nothing is
        // selected.
        var savedValue = GetSelectedTagString(VideoQualitySelect, _settings.GetInt("videoQuality", MaxRecordingQuality).ToString());
        var licenseLimit = GetLicenseMaxQuality();
        var cameraLimit = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;

        foreach (var item in VideoQualitySelect.Items.OfType<ComboBoxItem>())
        {
            // Items whose tag is not numeric are left untouched.
            if (!int.TryParse(item.Tag?.ToString(), out var quality)) continue;

            var reasons = new List<string>();
            // An item above either limit is disabled and its reasons are appended. With camera
            // 1080 and license 720, the 1080 item reads "FHD 1080p - cần nâng cấp license".
            if (quality > cameraLimit) reasons.Add("camera không hỗ trợ");
            if (quality > licenseLimit) reasons.Add("cần nâng cấp license");
            item.IsEnabled = reasons.Count == 0;
            item.Content = reasons.Count == 0
                ? FormatQualityLabel(quality)
                : $"{FormatQualityLabel(quality)} - {string.Join(", ", reasons)}";
        }

        SelectByTag(VideoQualitySelect, savedValue);
        // If the preferred tier is now disabled, the lower of the two limits is selected.
        // SelectByTag falls back to the first item when that tag is absent.
        if (VideoQualitySelect.SelectedItem is ComboBoxItem selected && !selected.IsEnabled)
        {
            var fallback = Math.Min(cameraLimit, licenseLimit);
            SelectByTag(VideoQualitySelect, fallback.ToString());
        }
    }
    private static string FormatHotkey(string hotkey)
    {
        // A hotkey value with no matching option shows as "Space".
        return GetHotkeyOption(hotkey)?.Label ?? "Space";
    }
    private void PopulateHotkeyComboBoxes()
    {
        PopulateHotkeyComboBox(HotkeyStartSelect);
        PopulateHotkeyComboBox(HotkeyStopSelect);
    }
    private static void PopulateHotkeyComboBox(ComboBox comboBox)
    {
        // Returns early once items exist, so repeated LoadSettingsUi calls do not add duplicates.
        if (comboBox.Items.Count > 0) return;
        foreach (var option in HotkeyOptions)
        {
            comboBox.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option.Value });
        }
    }

    /// <summary>
    /// Tags are compared as strings. With no match the first item is selected, or nothing (-1) when
    /// the box is empty.
    /// </summary>
    private static void SelectByTag(ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if ((item.Tag?.ToString() ?? "") == tag)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    private static string GetSelectedTagString(ComboBox comboBox, string fallback)
    {
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    private static int GetSelectedTagInt(ComboBox comboBox, int fallback)
    {
        // A missing selection or a non-numeric tag gives the fallback.
        return int.TryParse(GetSelectedTagString(comboBox, fallback.ToString()), out var value) ? value : fallback;
    }

    private void ShowLoginError(string message)
    {
        LoginErrorText.Text = message;
        LoginErrorBox.Visibility = Visibility.Visible;
    }

    private void HideLoginError()
    {
        LoginErrorText.Text = "";
        LoginErrorBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The message is lowercased with invariant culture and checked for timeout and
    /// connection-failure phrases. A match returns a fixed network hint; any other message is shown
    /// unchanged.
    /// </summary>
    private static string ToFriendlyLoginError(Exception ex)
    {
        var message = ex.Message;
        var lower = message.ToLowerInvariant();

        if (lower.Contains("timed out") ||
            lower.Contains("connection attempt failed") ||
            lower.Contains("failed to respond"))
        {
            return "Không thể kết nối tới máy chủ IxroVex. Vui lòng kiểm tra mạng rồi thử lại.";
        }

        return message;
    }
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong)
    {
        // A 64-bit process uses the pointer-sized call. In a 32-bit process the value fits in an
        // int, so the 32-bit variant receives it through ToInt32.
        if (IntPtr.Size == 8) return SetWindowLongPtr64(hWnd, index, newLong);
        return new IntPtr(SetWindowLong32(hWnd, index, newLong.ToInt32()));
    }
}
