/*
 * Drives the app shell: signing in, switching between the in-page sections, checking for and
 * installing updates, and filling the home and account views from cached data. The constructor
 * builds the API client and stores around one SettingsStore and wires the timers and keyboard
 * handling. It then shows either the login form or the shell, depending on whether a token is
 * saved. A successful login makes sure a usable license exists before the shell appears. ShowShell
 * fills the views from the cache first and refreshes from the server in the background, then
 * hydrates the account view again. ShowPage is the single place that toggles section visibility,
 * camera hotkeys and the camera preview.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json.Nodes;
using BraleDex.Services;
using System.Diagnostics;
using Windows.Media.Capture;
using ZXing;
using ZXing.Common;
using System.Runtime.InteropServices;
using Windows.Storage;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    // ── Services ────────────────────────────────────────────────────────────
    private readonly SettingsStore _settings = new();
    /// <summary>
    /// Polls hotkey state every 50 ms; it is stopped in MainPage_Unloaded and started again in
    /// MainPage_Loaded.
    /// </summary>
    private readonly DispatcherTimer _hotkeyPollTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Reader limited to the five one-dimensional formats listed. Rotation, inverted images and the
    /// slower TryHarder search are all off, so each frame is tried only as given.
    /// </summary>
    private readonly BarcodeReaderGeneric _linearBarcodeReader = new()
    {
        AutoRotate = false,
        Options = new DecodingOptions
        {
            TryHarder = false,
            TryInverted = false,
            PossibleFormats = new List<BarcodeFormat>
            {
                BarcodeFormat.CODE_128,
                BarcodeFormat.EAN_13,
                BarcodeFormat.EAN_8,
                BarcodeFormat.UPC_A,
                BarcodeFormat.UPC_E
            }
        }
    };
    /// <summary>
    /// Separate reader for QR codes only; unlike the linear reader, it also tries rotated images.
    /// </summary>
    private readonly BarcodeReaderGeneric _qrCodeReader = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            TryHarder = false,
            TryInverted = false,
            PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
        }
    };
    /// <summary>
    /// Codes compare ignoring case, so "abc123" and "ABC123" count as the same scanned code.
    /// </summary>
    private readonly HashSet<string> _scannedCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ScanRecordingGate _scanRecordingGate = new();
    /// <summary>
    /// Ticks once per second and is handled by RecordingTimer_Tick.
    /// </summary>
    private readonly DispatcherTimer _recordingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _suppressAutoStartCode = "";
    private string _autoScanTriggerCode = "";
    private string _stableScanCandidate = "";
    private string _selectedAspectRatio = "16:9";
    private string _videoSearchText = "";
    private string _contactWebsiteUrl = "https://vendor.example/contact";
    private string _contactEmail = "support@vendor.example";
    private string _contactZaloUrl = "";
    private string _contactMessengerUrl = "https://m.me/vendorpage";
    private readonly HashSet<int> _pressedHotkeys = new();
    private int _cameraMaxQuality = 2160;
    private string _cameraMaxResolutionText = "chưa xác định";
    private string _previewResolutionText = "720P";
    private readonly Dictionary<IntPtr, IntPtr> _hookedWindowProcedures = new();

    // ── Constructor ──────────────────────────────────────────────────────────
    public MainPage()
    {
        // InitializeComponent must run first, because the named XAML elements used below, such as
        // SidebarEmailText, are null until it does.
        InitializeComponent();
        PopulateHotkeyComboBoxes();
        // The API client and both stores are given the same _settings instance. _api must exist
        // before ShowShell below, which starts RefreshSessionAsync against it.
        _api = new IxroVexApiClient(_settings);
        _activityStore = new ActivityStore(_settings);
        _videoStore = new VideoStore(_settings);
        // The two labels use different fallbacks when no email is remembered; once the shell is
        // shown, HydrateAccountFromCache sets both to the same value.
        SidebarEmailText.Text = _settings.GetString("rememberedEmail", "user@mail.example");
        AccountEmailText.Text = _settings.GetString("rememberedEmail", "email@example.com");

        _recordingTimer.Tick += RecordingTimer_Tick;
        _hotkeyPollTimer.Tick += HotkeyPollTimer_Tick;
        _hotkeyPollTimer.Start();
        _toastTimer.Tick += ToastTimer_Tick;

        Loaded += MainPage_Loaded;
        Unloaded += MainPage_Unloaded;
        // Registered with handledEventsToo set to true, so MainPage_KeyDown still runs for keys
        // that a focused child control has already handled.
        AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(MainPage_KeyDown), true);

        // Only the presence of a saved token is checked here; the server is contacted later
        // through RefreshSessionAsync, started from ShowShell.
        if (string.IsNullOrWhiteSpace(_settings.AuthToken))
            ShowLogin();
        else
            ShowShell();
    }

    // ── Login ────────────────────────────────────────────────────────────────
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void LoginInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter is ignored while LoginButton is disabled, and LoginAsync keeps it disabled for the
        // whole request, so repeated Enter presses cannot start a second login.
        if (e.Key != Windows.System.VirtualKey.Enter || !LoginButton.IsEnabled) return;

        e.Handled = true;
        await LoginAsync();
    }

    private async Task LoginAsync()
    {
        // The checks run in order: both fields must be filled, then the password must be at least
        // 8 characters. For example, a 7-character password stops here without any network call.
        if (string.IsNullOrWhiteSpace(LoginEmail.Text) || string.IsNullOrEmpty(LoginPassword.Password))
        {
            ShowLoginError("Vui lòng nhập email và mật khẩu");
            return;
        }
        if (LoginPassword.Password.Length < 8)
        {
            ShowLoginError("Mật khẩu phải có ít nhất 8 ký tự");
            return;
        }
        HideLoginError();
        LoginButton.IsEnabled = false;
        SetLoginButtonContent("Đang đăng nhập...", "\uE895");
        try
        {
            var result = await _api.MemberLoginAsync(LoginEmail.Text, LoginPassword.Password);
            // Only a JSON true in success counts, and a missing or false value falls through to
            // the server's message. A non-boolean success makes GetValue throw, and the catch
            // turns that into a friendly error.
            if (result["success"]?.GetValue<bool>() == true)
            {
                SidebarEmailText.Text = LoginEmail.Text.Trim();
                AccountEmailText.Text = LoginEmail.Text.Trim();
                // The password box is cleared only on success; a failed attempt keeps it so the
                // user can correct it and retry.
                LoginPassword.Password = "";
                _activityStore.Add("login", "Đã đăng nhập");
                // Awaited before ShowShell so the license cache is settled when the shell renders.
                // It catches its own errors, so license trouble never blocks sign-in.
                await EnsureTrialLicenseAfterLoginAsync();
                HideLoginError();
                ShowShell();
                return;
            }
            ShowLoginError(result["message"]?.GetValue<string>() ?? "Đăng nhập thất bại");
        }
        catch (Exception ex)
        {
            ShowLoginError(ToFriendlyLoginError(ex));
        }
        finally
        {
            // Runs on every path, including the successful return above, so the button label and
            // enabled state are always restored.
            SetLoginButtonContent("Đăng nhập", "\uE8B7");
            LoginButton.IsEnabled = true;
        }
    }

    private void SetLoginButtonContent(string text, string glyph)
    {
        var content = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10
        };
        content.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 14,
            FontFamily = new FontFamily("Segoe MDL2 Assets")
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        LoginButton.Content = content;
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal("https://vendor.example/member/forgot-password");
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        OpenExternal("https://vendor.example/member/register");
    }

    private void ToggleLoginPassword_Click(object sender, RoutedEventArgs e)
    {
        LoginPassword.PasswordRevealMode = LoginPassword.PasswordRevealMode == PasswordRevealMode.Visible
            ? PasswordRevealMode.Hidden
            : PasswordRevealMode.Visible;
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        _activityStore.Add("logout", "Đã đăng xuất");
        _settings.ClearAuth();
        ShowLogin();
    }

    private async Task EnsureTrialLicenseAfterLoginAsync()
    {
        try
        {
            // A missing or non-array cache counts as empty, so a first login with no cached
            // licenses goes on to request a trial.
            var cachedLicenses = _settings.Data["cachedLicensesData"] as JsonArray ?? new JsonArray();
            // If any cached license is usable, no trial is requested and only the current
            // selection is ensured.
            if (cachedLicenses.OfType<JsonObject>().Any(IsLicenseCurrentlyUsable))
            {
                await EnsureSelectedLicenseAsync();
                return;
            }

            var result = await _api.CreateTrialLicenseAsync();
            if (result["success"]?.GetValue<bool>() == true)
            {
                _activityStore.Add("license", "Đã tạo license dùng thử");
                // Refreshing the license list is best effort; if it fails,
                // EnsureSelectedLicenseAsync still runs on whatever is cached.
                try { await _api.MemberLicensesAsync(); } catch { /* ignored */ }
                await EnsureSelectedLicenseAsync();
                return;
            }

            // A rejected trial request is logged with the server's message, or with a default text
            // when none is given.
            _activityStore.Add("license", GetStringProperty(result, "message", "Không thể tạo license dùng thử"));
        }
        catch (Exception ex)
        {
            // Every failure ends up in the activity log instead of propagating, so callers such as
            // LoginAsync and RefreshSessionAsync carry on.
            _activityStore.Add("license", "Không thể tạo license dùng thử: " + ex.Message);
        }
    }

    // ── Check update ─────────────────────────────────────────────────────────
    // Kiểm tra bản cập nhật

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        SetUpdateCheckingState(true);
        try
        {
            // The reply may use snake_case or camelCase keys, and each value is looked up under
            // several names in order. So {"latestVersion":"2.0"} and {"latest_version":"2.0"} give
            // the same latestVersion, while current_version falls back to the running
            // CurrentAppVersion.
            var updateInfo = await _api.CheckUpdateAsync(CurrentAppVersion);
            var hasUpdate = GetBoolProperty(updateInfo, "has_update", GetBoolProperty(updateInfo, "hasUpdate", false));
            var latestVersion = FirstNonEmpty(updateInfo, "latest_version", "latestVersion", "version");
            var currentVersion = GetStringProperty(updateInfo, "current_version", CurrentAppVersion);
            var downloadUrl = FirstNonEmpty(updateInfo, "download_url", "downloadUrl", "url");
            var changelog = FirstNonEmpty(updateInfo, "changelog", "release_notes", "notes");
            var message = GetStringProperty(updateInfo, "message", "");

            if (hasUpdate)
            {
                _activityStore.Add("update", "Có bản cập nhật " + latestVersion);
                // The log is re-rendered before the dialog opens so the new entry is already
                // listed.
                RenderActivityList();
                var shouldUpdate = await ShowUpdateDialogAsync(updateInfo, currentVersion, latestVersion, changelog, downloadUrl);
                // IsHttpUrl is checked again even though the dialog only offers a download button
                // for such links. Download failures throw into the catch below, which reports them
                // the same way as a failed check.
                if (shouldUpdate && IsHttpUrl(downloadUrl))
                    await DownloadAndInstallPortableUpdateAsync(downloadUrl);
            }
            else
            {
                _activityStore.Add("update", "Đã kiểm tra cập nhật - phiên bản mới nhất");
                RenderActivityList();
                await ShowInfoDialogAsync("Phiên bản mới nhất",
                    string.IsNullOrWhiteSpace(message)
                        ? $"Bạn đang sử dụng phiên bản mới nhất: {CurrentAppVersion}."
                        : message + $"\n\nPhiên bản hiện tại: {CurrentAppVersion}");
            }
        }
        catch (Exception ex)
        {
            _activityStore.Add("update", "Kiểm tra cập nhật thất bại");
            RenderActivityList();
            await ShowInfoDialogAsync("Lỗi kiểm tra cập nhật", ToFriendlyLoginError(ex));
        }
        finally
        {
            // Restores the sidebar button after the check and after any download that returned or
            // failed.
            SetUpdateCheckingState(false);
        }
    }

    private void ClearActivityLog_Click(object sender, RoutedEventArgs e)
    {
        _activityStore.Clear();
        RenderActivityList();
    }

    // ── Navigation ───────────────────────────────────────────────────────────
    private void UserProfile_Tapped(object sender, TappedRoutedEventArgs e)
    {
        ShowPage(AccountPage);
    }

    private void NavigateHome_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(HomePage);
    }

    private async void NavigateCamera_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(CameraPage);
        CameraPage.Focus(FocusState.Programmatic);
        await EnsureCameraStartedAsync();
    }

    private void NavigateVideos_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(VideosPage);
    }

    private void NavigateContact_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(ContactPage);
    }

    private void NavigateSettings_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(SettingsPage);
    }

    private void NavigateAccount_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(AccountPage);
    }

    private void ShowLogin()
    {
        LoginEmail.Text = "";
        HideLoginError();
        LoginPage.Visibility = Visibility.Visible;
        AppShell.Visibility = Visibility.Collapsed;
    }

    private void ShowShell()
    {
        LoginPage.Visibility = Visibility.Collapsed;
        AppShell.Visibility = Visibility.Visible;
        HydrateHome();
        HydrateAccountFromCache();
        _ = RefreshSessionAsync();
        ShowPage(HomePage);
    }

    private void ShowPage(FrameworkElement page)
    {
        // Leaving the camera section stops the preview in the background, but not while recording,
        // so a recording keeps running when the user switches sections.
        if (page != CameraPage && _cameraReady && !_isRecording)
            _ = StopPreviewAsync();

        // All sections are hidden first and then the target is shown, so exactly one section is
        // visible afterwards.
        HomePage.Visibility = Visibility.Collapsed;
        CameraPage.Visibility = Visibility.Collapsed;
        VideosPage.Visibility = Visibility.Collapsed;
        ContactPage.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Collapsed;
        AccountPage.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;

        // Camera hotkeys are enabled only while the camera section is showing, and
        // UpdateRegisteredCameraHotkeys applies the new flag.
        _cameraHotkeysEnabled = page == CameraPage;
        UpdateRegisteredCameraHotkeys();

        if (page == SettingsPage)
            LoadSettingsUi();
        if (page == AccountPage)
        {
            HydrateAccountFromCache();
            _ = RefreshSessionAsync();
        }
        if (page == CameraPage)
        {
            // Settings are re-read from the store before the hotkey badges update, so the badges
            // reflect stored values rather than those loaded at startup.
            _settings.Load();
            UpdateHotkeyBadges();
            CameraPage.Focus(FocusState.Programmatic);
            RenderRecentVideos();
        }
        if (page == VideosPage)
            RenderVideosPage();
        if (page == ContactPage)
        {
            HydrateContactFromCache();
            _ = RefreshContactAsync();
        }

        // Only five navigation buttons are highlighted; when the account section is shown, all of
        // them are inactive.
        SetActive(NavHomeButton, page == HomePage);
        SetActive(NavCameraButton, page == CameraPage);
        SetActive(NavVideosButton, page == VideosPage);
        SetActive(NavContactButton, page == ContactPage);
        SetActive(NavSettingsButton, page == SettingsPage);
    }

    private async void MainPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Undoes what the constructor and MainPage_Loaded started: first the hotkey polling,
        // keyboard hook and window hotkeys, then any recording, then the preview, then the two
        // sound players.
        _hotkeyPollTimer.Stop();
        UnregisterLowLevelKeyboardHook();
        UnregisterWindowHotkeys();
        if (_isRecording) await StopRecordingAsync();
        await StopPreviewAsync();
        _startSoundPlayer?.Dispose();
        _stopSoundPlayer?.Dispose();
    }

    private void MainPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Restarts the polling that a previous Unloaded stopped, so unloading and reloading the
        // page resumes hotkey handling.
        _hotkeyPollTimer.Start();
        RegisterWindowHotkeys();
        RegisterLowLevelKeyboardHook();
    }

    private static void SetActive(Button button, bool active)
    {
        button.Background = new SolidColorBrush(active
            ? Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35)
            : Microsoft.UI.Colors.Transparent);
        button.Foreground = new SolidColorBrush(active
            ? Microsoft.UI.Colors.White
            : Microsoft.UI.ColorHelper.FromArgb(255, 74, 85, 104));
    }

    private static void OpenExternal(string url)
    {
        // UseShellExecute must be true. It defaults to false in .NET, and a URL cannot be started
        // as an executable, so the shell opens it in its default handler instead.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private async Task DownloadAndInstallPortableUpdateAsync(string downloadUrl)
    {
        // The update message carries no hash to check the archive against, so only an https link is
        // downloaded and installed here; a plain http link is opened in the browser.
        if (!TryGetPortableLayout(out var portableRoot, out var launcherPath, out var updaterPath)
            || !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            OpenExternal(downloadUrl);
            return;
        }

        SetUpdateCheckingState(true);
        UpdateNavText.Text = "Đang tải cập nhật...";
        // A fresh folder for each attempt, named with a dashless GUID, keeps one download from
        // colliding with another's files.
        var tempDir = Path.Combine(Path.GetTempPath(), "IxroVexUpdate_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var zipPath = Path.Combine(tempDir, "IxroVexUpdate.zip");
        var tempUpdaterPath = Path.Combine(tempDir, "IxroVexUpdater.exe");

        // ResponseHeadersRead lets the body stream straight into the file instead of being
        // buffered in memory first; the ten-minute timeout allows for large archives.
        using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            // A non-success status throws here, before the archive file is created.
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(zipPath);
            await input.CopyToAsync(output);
        }

        // The updater runs from its temp copy rather than from portableRoot, so the program
        // updating the portable folder is not a file inside that folder.
        File.Copy(updaterPath, tempUpdaterPath, true);
        // The arguments pass the archive path, the folder to update, this process id and the
        // launcher path. Paths are quoted so that spaces in them survive.
        Process.Start(new ProcessStartInfo
        {
            FileName = tempUpdaterPath,
            WorkingDirectory = tempDir,
            UseShellExecute = true,
            Arguments = $"--zip \"{zipPath}\" --target \"{portableRoot}\" --pid {Environment.ProcessId} --launch \"{launcherPath}\""
        });

        Application.Current.Exit();
    }

    /// <summary>
    /// Succeeds only for the portable layout: the app runs from a folder named source whose parent
    /// holds both the launcher and the updater. For example, a base directory of
    /// D:\Tools\App\source\ gives portableRoot D:\Tools\App and launcher D:\Tools\App\IxroVex.exe.
    /// Any other layout returns false with empty paths, and the caller then just opens the link.
    /// </summary>
    private static bool TryGetPortableLayout(out string portableRoot, out string launcherPath, out string updaterPath)
    {
        // Trailing separators are trimmed first so that Name is the last folder's own name.
        var source = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var parent = source.Parent;
        if (!string.Equals(source.Name, "source", StringComparison.OrdinalIgnoreCase) || parent == null)
        {
            portableRoot = "";
            launcherPath = "";
            updaterPath = "";
            return false;
        }

        portableRoot = parent.FullName;
        launcherPath = Path.Combine(portableRoot, "IxroVex.exe");
        updaterPath = Path.Combine(portableRoot, "IxroVexUpdater.exe");
        return File.Exists(launcherPath) && File.Exists(updaterPath);
    }

    /// <summary>
    /// Also used while an update downloads; in that case the caller overwrites the label text right
    /// after calling it.
    /// </summary>
    private void SetUpdateCheckingState(bool isChecking)
    {
        BtnSidebarUpdate.IsEnabled = !isChecking;
        UpdateNavIcon.Visibility = isChecking ? Visibility.Collapsed : Visibility.Visible;
        UpdateNavProgress.Visibility = isChecking ? Visibility.Visible : Visibility.Collapsed;
        UpdateNavProgress.IsIndeterminate = isChecking;
        UpdateNavText.Text = isChecking ? "Đang kiểm tra..." : "Kiểm tra cập nhật";
    }

    // ── Home screen ──────────────────────────────────────────────────
    // Màn hình chính

    private void HydrateHome()
    {
        HydrateDiskSpace();
        RenderActivityList();
        UpdateHomeLicenseBanner();
    }

    private void HydrateDiskSpace()
    {
        try
        {
            var diskInfo = DiskSpaceService.GetDiskSpace(_settings.VideoPath);
            DiskSpaceBar.Value = diskInfo.UsedPercent;
            // The free share is the complement of the used share; for example, a UsedPercent of 37
            // shows 63.
            var freePercent = 100 - diskInfo.UsedPercent;
            DiskSpacePercentText.Text = $"{freePercent}% trống";
            DiskSpaceText.Text = "Còn " + DiskSpaceService.FormatBytes(diskInfo.FreeBytes)
                + " trên " + DiskSpaceService.FormatBytes(diskInfo.TotalBytes);
            DiskSpacePathText.Text = diskInfo.Path;
        }
        catch (Exception ex)
        {
            // Any failure while reading the disk resets the bar and shows the exception message
            // instead of throwing.
            DiskSpaceBar.Value = 0;
            DiskSpacePercentText.Text = "Không đọc được";
            DiskSpaceText.Text = "Không đọc được dung lượng ổ đĩa: " + ex.Message;
            DiskSpacePathText.Text = "";
        }
    }

    private async Task RefreshSessionAsync()
    {
        // Without a token there is nothing to refresh, and the cached views stay as they are.
        if (string.IsNullOrWhiteSpace(_settings.AuthToken))
            return;

        try
        {
            await _api.MemberInfoAsync();
            await EnsureTrialLicenseAfterLoginAsync();
            await EnsureSelectedLicenseAsync();
        }
        catch
        {
            // Keep cached session data available while offline or when API is temporarily unreachable.
        }
        // Runs whether or not the requests succeeded, so the account view shows the newest cache
        // either way.
        HydrateAccountFromCache();
    }

    private void HydrateAccountFromCache()
    {
        // Re-reads the store first so that values written since startup are shown.
        _settings.Load();
        var email = _settings.GetString("rememberedEmail", "email@example.com");
        SidebarEmailText.Text = email;
        AccountEmailText.Text = email;
        SidebarAvatarText.Text = GetAvatarInitial(email);

        // Cached member data takes priority over the remembered email; without it, the profile
        // fields show a dash.
        var member = _settings.Data["cachedMemberData"] as JsonObject;
        if (member != null)
        {
            // The name prefers name, then full_name, then a default. The account avatar is built
            // from name when present, otherwise from the email.
            ProfileName.Text = GetStringProperty(member, "name", GetStringProperty(member, "full_name", "IxroVex User"));
            var emailFromApi = GetStringProperty(member, "email", email);
            SidebarEmailText.Text = emailFromApi;
            AccountEmailText.Text = emailFromApi;
            SidebarAvatarText.Text = GetAvatarInitial(emailFromApi);
            AccountAvatarText.Text = GetAvatarInitial(GetStringProperty(member, "name", emailFromApi));
            AccountPhoneText.Text = DisplayValue(FirstNonEmpty(member, "phone", "telephone", "mobile"));
            AccountCompanyText.Text = DisplayValue(FirstNonEmpty(member, "company", "company_name"));
            AccountCreatedText.Text = DisplayDate(FirstNonEmpty(member, "created_at", "registered_at"));
        }
        else
        {
            AccountAvatarText.Text = GetAvatarInitial(email);
            AccountPhoneText.Text = "-";
            AccountCompanyText.Text = "-";
            AccountCreatedText.Text = "-";
        }

        // ── Selected license ──
        var selectedLicense = _settings.GetString("selectedLicenseKey", "");
        var cachedLicense = _settings.Data["cachedLicenseData"] as JsonObject;
        LicenseKeyText.Text = string.IsNullOrWhiteSpace(selectedLicense)
            ? "Chưa chọn"
            : MaskLicenseKey(selectedLicense);

        RenderAccountLicenseList(selectedLicense);
        HydrateAdminDevicesPanel(member, cachedLicense);

        // Without cached license data, the view shows placeholders but still updates the home
        // banner and the quality options before returning.
        if (cachedLicense == null)
        {
            LicenseStatusText.Text = "Chưa có dữ liệu license. Nhấn Đổi license hoặc Kích hoạt để kiểm tra.";
            LicenseExpiryText.Text = "";
            LicensePlanText.Text = "Chưa có license";
            LicenseDeviceText.Text = "---";
            LicenseDatesText.Text = "";
            SetAccountLicenseBadge("Chưa kích hoạt", false, LicenseExpiryLevel.None);
            UpdateSidebarLicense("", "Chưa có license", false, LicenseExpiryLevel.None);
            UpdateHomeLicenseBanner();
            UpdateVideoQualityOptions();
            return;
        }

        // A missing status is inferred: "active" when the cached response counts as valid,
        // otherwise "invalid".
        var status = GetStringProperty(cachedLicense, "status", IxroVexApiClient.IsValidResponse(cachedLicense) ? "active" : "invalid");
        var valid = IxroVexApiClient.IsValidResponse(cachedLicense);

        LicensePlanText.Text = GetLicensePlanName(cachedLicense);

        var expiryText = GetLicenseExpiryText(cachedLicense);

        LicenseStatusText.Text = valid
            ? "License hợp lệ (" + DisplayLicenseStatus(status) + ")."
            : "License chưa hợp lệ: " + GetStringProperty(cachedLicense, "message", "Không rõ lý do");
        LicenseExpiryText.Text = string.IsNullOrWhiteSpace(expiryText) ? "Không giới hạn" : DisplayDate(expiryText);
        LicenseDeviceText.Text = GetLicenseDeviceUsage(cachedLicense);
        LicenseDatesText.Text = GetLicenseDatesText(cachedLicense);

        var daysLeft = GetDaysRemaining(cachedLicense);
        var levelUi = GetLicenseExpiryLevel(cachedLicense);
        // Any expiry level other than None replaces the status line with the days left, clamped at
        // zero. For example, a license already 2 days past its end shows 0.
        if (levelUi != LicenseExpiryLevel.None)
        {
            LicenseStatusText.Text = $"Sắp hết hạn - còn {Math.Max(0, daysLeft)} ngày.";
        }

        SetAccountLicenseBadge(GetLicenseBadgeText(status, cachedLicense), valid, GetLicenseExpiryLevel(cachedLicense));
        UpdateSidebarLicense(selectedLicense, status, valid, GetLicenseExpiryLevel(cachedLicense));
        UpdateHomeLicenseBanner();
        UpdateVideoQualityOptions();
    }
}
