/*
 * Covers one part of the main page: picking a license key, lenient JSON field readers, the
 * recent-activity timeline and the camera barcode scanner. Camera start goes through
 * StartCameraByGroupIdAsync, and StopPreviewAsync tears down the player, frame reader and capture.
 * Frames arrive on the reader's thread in ScanFrameReader_FrameArrived, which throttles through
 * _lastScanTicks and _scanPending. It copies the pixels, decodes them on the thread pool and posts
 * the result to ObserveScannedCode on the UI thread. ObserveScannedCode needs a stable, new code
 * before it lists it and may start recording, and while recording it can start the stop countdown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraleDex.Services;
using Windows.Graphics.Imaging;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    private async Task<string> SelectFirstAvailableLicenseAsync()
    {
        JsonArray licenses;
        // Any failure of the request or of reading its licenses falls back to cachedLicensesData;
        // if that entry is not a JSON array, an empty array is used and the method returns an
        // empty string.
        try
        {
            licenses = IxroVexApiClient.GetLicensesNode(await _api.MemberLicensesAsync());
        }
        catch
        {
            licenses = _settings.Data["cachedLicensesData"] as JsonArray ?? [];
        }

        // Array order decides the winner: non-object entries are skipped, and the first usable
        // license with a non-blank license_key is chosen.
        var selectedKey = licenses
            .OfType<JsonObject>()
            .Where(static license => IsLicenseCurrentlyUsable(license))
            .Select(license => GetStringProperty(license, "license_key"))
            .FirstOrDefault(static key => !string.IsNullOrWhiteSpace(key));

        if (!string.IsNullOrWhiteSpace(selectedKey))
        {
            // The chosen key is stored and saved before returning; when nothing qualifies, the
            // previously stored selectedLicenseKey is left as it was.
            _settings.SetString("selectedLicenseKey", selectedKey);
            _settings.Save();
            return selectedKey;
        }

        return "";
    }

    /// <summary>
    /// Returns true only when cachedLicenseData is a JSON object, lastLicenseCheck parses as a
    /// date, and LicensePolicy accepts that data for the stored key at that check time against the
    /// current UTC time; a missing or unparseable check time counts as invalid.
    /// </summary>
    private bool IsFreshCachedLicenseValid()
    {
        if (_settings.Data["cachedLicenseData"] is not JsonObject data)
        {
            return false;
        }
        return DateTimeOffset.TryParse(_settings.GetString("lastLicenseCheck"), out var checkedAt) &&
               LicensePolicy.IsFreshCachedLicenseValid(data, _settings.GetString("selectedLicenseKey"), checkedAt, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Both the top-level message and data.message are lowercased and searched with ordinal
    /// comparison. A missing or non-object data gives an empty nested message that matches nothing,
    /// and the last phrase is checked only against the top-level message.
    /// </summary>
    private static bool IsDeviceNotRegistered(JsonObject response)
    {
        var message = GetStringProperty(response, "message").ToLowerInvariant();
        var nestedMessage = response["data"] is JsonObject data
            ? GetStringProperty(data, "message").ToLowerInvariant()
            : "";
        return message.Contains("device not registered", StringComparison.Ordinal)
               || nestedMessage.Contains("device not registered", StringComparison.Ordinal)
               || message.Contains("chưa được đăng ký", StringComparison.Ordinal)
               || nestedMessage.Contains("chưa được đăng ký", StringComparison.Ordinal)
               || message.Contains("vui lòng ấn kích hoạt", StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing key, a JSON null, or a node that GetValue cannot read as a string (for example a
    /// number) yields the fallback instead of throwing, so callers can chain lookups without
    /// guards.
    /// </summary>
    private static string GetStringProperty(JsonObject source, string key, string fallback = "")
    {
        try
        {
            return source[key]?.GetValue<string>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Same lenient pattern as GetStringProperty: a missing key, a JSON null or a non-boolean value
    /// returns the fallback.
    /// </summary>
    private static bool GetBoolProperty(JsonObject source, string key, bool fallback = false)
    {
        try
        {
            return source[key]?.GetValue<bool>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Same lenient pattern: a missing key, a JSON null or a node that cannot be read as long
    /// returns the fallback.
    /// </summary>
    private static long GetLongProperty(JsonObject source, string key, long fallback = 0)
    {
        try
        {
            return source[key]?.GetValue<long>() ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch and shows at most the first 8 store entries. The connector
    /// line is drawn for every item except the last: with 3 entries, indexes 0 and 1 get a line and
    /// index 2 does not. An empty store shows a single placeholder row with no line.
    /// </summary>
    private void RenderActivityList()
    {
        ActivityList.Items.Clear();
        if (_activityStore.Entries.Count == 0)
        {
            ActivityList.Items.Add(CreateActivityTimelineItem("app", "Chưa có hoạt động nào", DateTimeOffset.Now, false));
            return;
        }

        var entries = _activityStore.Entries.Take(8).ToList();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            ActivityList.Items.Add(CreateActivityTimelineItem(entry.Type, entry.Message, entry.Timestamp, index < entries.Count - 1));
        }
    }

    private static FrameworkElement CreateActivityTimelineItem(string type, string message, DateTimeOffset timestamp, bool showLine)
    {
        // Two columns: a fixed 34-pixel icon column and a star column that takes the remaining
        // width for the text.
        var row = new Grid { MinHeight = 54, Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new Grid();
        if (showLine)
        {
            // The line starts 24 pixels down, just under the 22-pixel dot. Its negative bottom
            // margin of 10 lets it reach past the row's 4-pixel bottom margin toward the next
            // row's dot.
            icon.Children.Add(new Border
            {
                Width = 2,
                Margin = new Thickness(0, 24, 0, -10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 226, 232, 240))
            });
        }
        // Added after the connector so the dot draws on top of the line.
        icon.Children.Add(new Border
        {
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(GetActivityColor(type)),
            CornerRadius = new CornerRadius(11),
            Child = new FontIcon
            {
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets"),
                Glyph = GetActivityGlyph(type),
                FontSize = 11,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
            }
        });
        row.Children.Add(icon);

        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 31, 41, 55)),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Uses a 24-hour clock, hours and minutes first, then day, month and year.
        text.Children.Add(new TextBlock
        {
            Text = timestamp.ToString("HH:mm - dd/MM/yyyy"),
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 107, 114, 128)),
            FontSize = 12
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Unknown types, including the placeholder's "app", get the default color. GetActivityGlyph
    /// uses the same keys, so each type's color and glyph stay paired.
    /// </summary>
    private static global::Windows.UI.Color GetActivityColor(string type) => type switch
    {
        "login" => global::Windows.UI.Color.FromArgb(255, 16, 185, 129),
        "logout" => global::Windows.UI.Color.FromArgb(255, 100, 116, 139),
        "settings" => global::Windows.UI.Color.FromArgb(255, 249, 115, 22),
        "license" => global::Windows.UI.Color.FromArgb(255, 139, 92, 246),
        "recording-start" or "recording-stop" => global::Windows.UI.Color.FromArgb(255, 59, 130, 246),
        "video-delete" => global::Windows.UI.Color.FromArgb(255, 220, 38, 38),
        _ => global::Windows.UI.Color.FromArgb(255, 245, 166, 35)
    };

    private static string GetActivityGlyph(string type) => type switch
    {
        "login" => "\uE8B7",
        "logout" => "\uE8AC",
        "settings" => "\uE713",
        "license" => "\uE8D7",
        "recording-start" or "recording-stop" => "\uE714",
        "video-delete" => "\uE74D",
        _ => "\uE81C"
    };

    /// <summary>
    /// Does nothing when the camera is already running. Otherwise it starts the preferred camera
    /// group, which may be null and then falls back to the first device.
    /// </summary>
    private async Task EnsureCameraStartedAsync()
    {
        if (_cameraReady)
        {
            return;
        }

        await StartCameraByGroupIdAsync(_preferredCameraGroupId);
    }

    /// <summary>
    /// StopPreviewAsync normally does the teardown; if it throws, the catch releases the reader and
    /// the capture and clears the fields directly, so a later start begins from empty state.
    /// </summary>
    private async Task CleanupFailedCameraStartAsync()
    {
        try
        {
            await StopPreviewAsync();
        }
        catch
        {
            _cameraReady = false;
            _scanFrameReader?.Dispose();
            _scanFrameReader = null;
            _mediaCapture?.Dispose();
            _mediaCapture = null;
            _previewFrameSource = null;
        }
    }

    /// <summary>
    /// Throws when Windows reports no video capture device. Otherwise it uses the device whose
    /// GroupId matches, or the first one. The selector is refreshed only after the preview starts,
    /// so a failed start leaves the selector unchanged.
    /// </summary>
    private async Task StartCameraByGroupIdAsync(string? groupId)
    {
        var devices = (await _cameraDeviceManager.GetVideoCaptureDevicesAsync()).ToList();
        if (devices.Count == 0)
        {
            throw new InvalidOperationException("Không tìm thấy camera nào được Windows nhận diện.");
        }

        var selected = devices.FirstOrDefault(device => device.GroupId == groupId) ?? devices[0];
        await StartPreviewInternalAsync(selected);
        await PopulateCameraSelectorAsync(devices, selected.GroupId);
    }

    private async Task StopPreviewAsync()
    {
        // Cleared first so ScanFrameReader_FrameArrived ignores frames that arrive while the
        // reader and capture are being disposed.
        _cameraReady = false;

        try
        {
            try
            {
                DetachCameraPreviewPlayer();
            }
            catch
            {
                // A player that fails to detach is dropped and must not keep the reader and the
                // capture open.
                _mediaPlayer = null;
            }
            // The reader is disposed before the capture it reads from, and all three fields are
            // nulled so later starts and checks see a stopped camera.
            _scanFrameReader?.Dispose();
            _scanFrameReader = null;
            _mediaCapture?.Dispose();
            _mediaCapture = null;
            _previewFrameSource = null;
        }
        catch
        {
            // The preview may already be closed if Windows reclaimed the camera.
        }

        // These UI resets sit outside the try, so the empty state is shown even when disposal
        // throws.
        CameraPreviewPlayer.Source = null;
        CameraPreviewPlayer.Visibility = Visibility.Collapsed;
        CameraEmptyState.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The player is paused, detached from the element and only then disposed, so the element never
    /// holds a disposed player.
    /// </summary>
    private void DetachCameraPreviewPlayer()
    {
        _mediaPlayer?.Pause();
        CameraPreviewPlayer.SetMediaPlayer(null);
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
    }

    /// <summary>
    /// Returns early without a frame source, or when a player already exists, so repeated calls
    /// never stack players.
    /// </summary>
    private void AttachCameraPreviewPlayer()
    {
        if (_previewFrameSource == null || _mediaPlayer != null)
        {
            return;
        }

        // AutoPlay is off and Play is called only after the player is attached to the element.
        // RealTimePlayback suits a live camera source.
        _mediaPlayer = new global::Windows.Media.Playback.MediaPlayer
        {
            AutoPlay = false,
            RealTimePlayback = true,
            Source = global::Windows.Media.Core.MediaSource.CreateFromMediaFrameSource(_previewFrameSource)
        };
        CameraPreviewPlayer.SetMediaPlayer(_mediaPlayer);
        _mediaPlayer.Play();
        CameraEmptyState.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs on the frame reader's thread, not the UI thread. It drops frames that arrive sooner
    /// than the scan interval after the last accepted scan; the interval is
    /// RecordingScanIntervalMilliseconds while recording and ScanIntervalMilliseconds otherwise.
    /// </summary>
    private void ScanFrameReader_FrameArrived(global::Windows.Media.Capture.Frames.MediaFrameReader sender, global::Windows.Media.Capture.Frames.MediaFrameArrivedEventArgs args)
    {
        if (!_cameraReady)
        {
            return;
        }

        var now = Environment.TickCount64;
        var interval = _isRecording ? RecordingScanIntervalMilliseconds : ScanIntervalMilliseconds;
        if (now - Interlocked.Read(ref _lastScanTicks) < interval)
        {
            return;
        }
        // Sets _scanPending to 1 only if it was 0, so at most one decode is in flight. Every exit
        // path after this point must set it back to 0, or scanning stops for good.
        if (Interlocked.CompareExchange(ref _scanPending, 1, 0) != 0)
        {
            return;
        }
        // The timestamp is taken only after winning the pending flag, so a frame dropped for being
        // busy does not push the next scan back.
        Interlocked.Exchange(ref _lastScanTicks, now);

        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var videoFrame = frame?.VideoMediaFrame;
            var bitmap = videoFrame?.SoftwareBitmap;
            if (bitmap == null)
            {
                UpdateScanStatus("Scanner: không lấy được frame camera");
                Interlocked.Exchange(ref _scanPending, 0);
                return;
            }

            // Converting to Bgra8 guarantees 4 bytes per pixel, which matches the buffer size
            // below and the BGRA32 format passed to the decoders. The checked multiply throws on
            // overflow, and the catch below handles it.
            using var converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            // Pixels are copied into a managed array because the frame and the converted bitmap
            // are disposed when this method returns, while decoding continues on the thread pool.
            var pixels = new byte[checked(width * height * 4)];
            converted.CopyToBuffer(pixels.AsBuffer());
            UpdateScanStatus($"Scanner: dang quet {width}x{height}");

            // Decoding runs off the reader thread. The result, including a null miss, is posted to
            // the UI thread because ObserveScannedCode touches controls and the recording gate
            // also needs to see misses.
            _ = Task.Run(() =>
            {
                try
                {
                    var code = TryDecodeFast(pixels, width, height);
                    DispatcherQueue.TryEnqueue(() => ObserveScannedCode(code, pixels, width, height));
                }
                finally
                {
                    Interlocked.Exchange(ref _scanPending, 0);
                }
            });
        }
        catch
        {
            UpdateScanStatus("Scanner: loi lay frame camera");
            Interlocked.Exchange(ref _scanPending, 0);
        }
    }

    /// <summary>
    /// Tries the linear-barcode reader on the center crop first, then the QR reader on the full
    /// frame. It returns null when neither decodes or when the result fails the reliability filter.
    /// </summary>
    private string? TryDecodeFast(byte[] pixels, int width, int height)
    {
        var crop = ExtractCenterCrop(pixels, width, height);
        var barcode = _linearBarcodeReader.Decode(crop.Pixels, crop.Width, crop.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        var barcodeResult = barcode == null ? null : SelectBestScanCode([barcode]);
        if (barcodeResult != null)
        {
            return barcodeResult;
        }

        var qr = _qrCodeReader.Decode(pixels, width, height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        return qr == null ? null : SelectBestScanCode([qr]);
    }

    /// <summary>
    /// Takes the middle three quarters of the width and half of the height. For a 1280x720 frame
    /// the crop is 960x360 at x=160, y=180, and each row copies 3840 bytes starting at
    /// ((180+row)*1280+160)*4.
    /// </summary>
    private static (byte[] Pixels, int Width, int Height) ExtractCenterCrop(byte[] source, int width, int height)
    {
        var cropWidth = Math.Max(1, width * 3 / 4);
        var cropHeight = Math.Max(1, height / 2);
        var x = (width - cropWidth) / 2;
        var y = (height - cropHeight) / 2;
        var rowBytes = cropWidth * 4;
        var cropped = new byte[checked(rowBytes * cropHeight)];
        for (var row = 0; row < cropHeight; row++)
        {
            Buffer.BlockCopy(source, ((y + row) * width + x) * 4, cropped, row * rowBytes, rowBytes);
        }
        return (cropped, cropWidth, cropHeight);
    }

    /// <summary>
    /// Drops blank text, trims, removes unreliable reads and returns the highest-priority code.
    /// With the single result passed by TryDecodeFast, this acts as a trim-and-filter step.
    /// </summary>
    private static string? SelectBestScanCode(IEnumerable<ZXing.Result> results)
    {
        return results
            .Where(static result => !string.IsNullOrWhiteSpace(result.Text))
            .Select(static result => new { Result = result, Code = NormalizeScanText(result.Text) })
            .Where(static item => IsReliableScanResult(item.Code, item.Result.BarcodeFormat))
            .OrderByDescending(static item => ScanPriority(item.Code, item.Result.BarcodeFormat))
            .Select(static item => item.Code)
            .FirstOrDefault();
    }

    private static string NormalizeScanText(string text) => text.Trim();

    private static bool IsReliableScanResult(string code, ZXing.BarcodeFormat format)
    {
        // Two-dimensional formats carry their own error checking, so any non-empty text is
        // accepted.
        if (format is ZXing.BarcodeFormat.QR_CODE or ZXing.BarcodeFormat.DATA_MATRIX or ZXing.BarcodeFormat.AZTEC or ZXing.BarcodeFormat.PDF_417)
        {
            return code.Length > 0;
        }

        // Retail formats need only digits, the exact length and, for EAN-13, UPC-A and EAN-8, a
        // correct check digit. The listed symbologies accept any text that has a non-digit, or
        // all-digit text of 10 or more characters; other formats need 10 or more characters.
        var numeric = code.All(char.IsDigit);
        return format switch
        {
            ZXing.BarcodeFormat.EAN_13 => numeric && code.Length == 13 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.UPC_A => numeric && code.Length == 12 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.EAN_8 => numeric && code.Length == 8 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.UPC_E => numeric && code.Length is 6 or 8,
            ZXing.BarcodeFormat.ITF => numeric && code.Length >= 10 && code.Length % 2 == 0,
            ZXing.BarcodeFormat.CODE_39 or ZXing.BarcodeFormat.CODE_93 or ZXing.BarcodeFormat.CODE_128 or ZXing.BarcodeFormat.CODABAR => !numeric || code.Length >= 10,
            _ => code.Length >= 10
        };
    }

    /// <summary>
    /// QR ranks highest, then the other two-dimensional formats, then EAN-13, UPC-A, and
    /// EAN-8/UPC-E, each offset by code length; other formats rank only by their length.
    /// </summary>
    private static int ScanPriority(string code, ZXing.BarcodeFormat format)
    {
        return format switch
        {
            ZXing.BarcodeFormat.QR_CODE => 1000,
            ZXing.BarcodeFormat.AZTEC or ZXing.BarcodeFormat.DATA_MATRIX or ZXing.BarcodeFormat.PDF_417 => 900,
            ZXing.BarcodeFormat.EAN_13 => 800 + code.Length,
            ZXing.BarcodeFormat.UPC_A => 750 + code.Length,
            ZXing.BarcodeFormat.EAN_8 or ZXing.BarcodeFormat.UPC_E => 650 + code.Length,
            _ => code.Length
        };
    }

    /// <summary>
    /// Weights the digits left of the check digit 3, 1, 3, ... starting from the rightmost. For
    /// 4006381333931 the weighted sum is 89, so (10-9)%10=1, which matches the last digit. The
    /// outer %10 maps a sum ending in 0 to a check digit of 0.
    /// </summary>
    private static bool HasValidGs1Checksum(string digits)
    {
        var sum = 0;
        var weight = 3;
        for (var index = digits.Length - 2; index >= 0; index--)
        {
            sum += (digits[index] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }

        var expectedChecksum = (10 - (sum % 10)) % 10;
        return expectedChecksum == digits[^1] - '0';
    }

    private void UpdateScanStatus(string message)
    {
        var now = Environment.TickCount64;
        // Status updates are limited to one per 2000 ms; messages inside that window are dropped,
        // not queued. The last-update time is read and written with Interlocked because this is
        // called from the reader and worker threads.
        if (now - Interlocked.Read(ref _lastScanStatusTicks) < 2000)
        {
            return;
        }
        Interlocked.Exchange(ref _lastScanStatusTicks, now);
        // The badge is changed on the UI thread and left alone while recording.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_isRecording)
            {
                CameraStateBadge.Text = NormalizeScanStatusForBadge(message);
            }
        });
    }

    /// <summary>
    /// Any message containing one of the error markers maps to the warning badge text, and every
    /// other message maps to the scanning text, so details such as the frame size never reach the
    /// badge.
    /// </summary>
    private static string NormalizeScanStatusForBadge(string message)
    {
        if (message.Contains("không", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("loi", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("lỗi", StringComparison.OrdinalIgnoreCase))
        {
            return "Cần kiểm tra";
        }
        return "Đang quét";
    }

    private void ObserveScannedCode(string? code, byte[] pixels, int frameWidth, int frameHeight)
    {
        var now = Environment.TickCount64;
        // Scans are ignored unless both the app shell and the camera page are visible.
        if (AppShell.Visibility != Visibility.Visible ||
            CameraPage.Visibility != Visibility.Visible)
        {
            return;
        }

        // While recording, a true result from the gate keeps the first thumbnail and starts at
        // most one stop countdown. It sets a 1500 ms deadline, and further countdowns stay blocked
        // while _qrStopCountdownUntilTicks is nonzero.
        if (_isRecording && _scanRecordingGate.Observe(code, now))
        {
            _pendingScanThumbnail ??= new ScanThumbnailFrame(pixels, frameWidth, frameHeight);
            if (Interlocked.Read(ref _qrStopCountdownUntilTicks) == 0)
            {
                Interlocked.Exchange(ref _qrStopCountdownUntilTicks, now + 1500);
                _ = CountdownAndStopRecordingAsync(_autoScanTriggerCode);
            }
            return;
        }

        // Outside that gate path, a code must be present and confirmed across several frames
        // before it counts.
        if (code == null || !ConfirmStableScan(code, now))
        {
            return;
        }

        // With auto-record on, the code that just stopped a recording (compared without case)
        // cannot restart one until the suppression deadline passes.
        if (!_isRecording &&
            _settings.GetBool("autoRecordOnScan", false) &&
            code.Equals(_suppressAutoStartCode, StringComparison.OrdinalIgnoreCase) &&
            now < Interlocked.Read(ref _suppressAutoStartUntilTicks))
        {
            SetCameraStatus("Đã dừng quay bằng mã này. Nhấc mã ra khỏi camera trước khi quét lại.", true);
            return;
        }

        // Add returning false means the code is already in the list, so repeats add no chip and
        // start no recording.
        if (!_scannedCodes.Add(code))
        {
            return;
        }

        ScannedCodesList.Items.Add(CreateScannedCodeChip(code));
        CodeCountText.Text = $"{_scannedCodes.Count} mã";
        SetCameraStatus($"Đã quét mã: {code}", true);

        // Auto-record stores this frame as the thumbnail, clears the suppression code and
        // remembers the trigger code, which the recording path later passes to the stop countdown.
        if (!_isRecording && _settings.GetBool("autoRecordOnScan", false))
        {
            _pendingScanThumbnail = new ScanThumbnailFrame(pixels, frameWidth, frameHeight);
            _suppressAutoStartCode = "";
            _autoScanTriggerCode = code;
            _ = StartRecordingAsync(RecordingStartSource.AutoScan);
        }
    }

    /// <summary>
    /// With StableScanRequiredDetections at 1 or less, every code is accepted at once. Otherwise
    /// the same code, compared without case, must be seen that many times, with no gap over 1500 ms
    /// and within 1500 ms of the first sighting. With three required: reads at 0, 400 and 800
    /// confirm at 800, but a third read at 1700 restarts the count.
    /// </summary>
    private bool ConfirmStableScan(string code, long nowTicks)
    {
        if (StableScanRequiredDetections <= 1)
        {
            _stableScanCandidate = "";
            _stableScanCount = 0;
            return true;
        }

        if (!string.Equals(code, _stableScanCandidate, StringComparison.OrdinalIgnoreCase) ||
            nowTicks - _stableScanLastTicks > 1500 ||
            nowTicks - _stableScanFirstTicks > 1500)
        {
            _stableScanCandidate = code;
            _stableScanCount = 1;
            _stableScanFirstTicks = nowTicks;
            _stableScanLastTicks = nowTicks;
            SetCameraStatus($"Đã thấy mã: {code}. Giữ mã ổn định để xác nhận.", true);
            return false;
        }

        _stableScanCount++;
        _stableScanLastTicks = nowTicks;
        if (_stableScanCount < StableScanRequiredDetections || nowTicks - _stableScanFirstTicks > 1500)
        {
            return false;
        }

        // Resetting after a confirmation means the next confirmation needs a fresh run of
        // detections.
        _stableScanCount = 0;
        _stableScanCandidate = "";
        return true;
    }

    private static ListViewItem CreateScannedCodeChip(string code)
    {
        return new ListViewItem
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Border
            {
                Padding = new Thickness(10, 5, 10, 5),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 248, 250, 252)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = new TextBlock
                {
                    Text = code,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 51, 65, 85)),
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            }
        };
    }

    /// <summary>
    /// Resets the listed codes, the stability tracking, the pending thumbnail, the trigger code and
    /// the recording gate together, so the next scan starts a new session.
    /// </summary>
    private void ClearScannedCodes()
    {
        _scannedCodes.Clear();
        _stableScanCandidate = "";
        _stableScanCount = 0;
        _pendingScanThumbnail = null;
        _autoScanTriggerCode = "";
        _scanRecordingGate.Reset();
        ScannedCodesList.Items.Clear();
        CodeCountText.Text = "0 mã";
    }

    /// <summary>
    /// Ignored before the camera is ready and during recording. The item's Tag holds the group id.
    /// Because this is async void, failures are caught here and shown as status instead of
    /// escaping.
    /// </summary>
    private async void CameraSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_cameraReady || _isRecording || CameraSelect.SelectedItem is not ComboBoxItem { Tag: not null } item)
        {
            return;
        }

        SetCameraStatus("Đang đổi camera...", true);
        try
        {
            await StartCameraByGroupIdAsync(item.Tag.ToString() ?? "");
        }
        catch (Exception exception)
        {
            SetCameraStatus("Không đổi được camera: " + exception.Message, false);
        }
    }

    /// <summary>
    /// The ratio is stored and the preview resized even when the camera is not running. A restart
    /// happens only when the camera is ready, not recording and a camera item is selected. A null
    /// Tag string falls back to "16:9".
    /// </summary>
    private async void AspectRatioSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AspectRatioSelect.SelectedItem is not ComboBoxItem { Tag: not null } item)
        {
            return;
        }
        _selectedAspectRatio = item.Tag.ToString() ?? "16:9";
        ApplyCameraAspectRatio();
        if (!_cameraReady || _isRecording || CameraSelect.SelectedItem is not ComboBoxItem { Tag: not null } cameraItem)
        {
            return;
        }
        SetCameraStatus("Đang đổi khung " + _selectedAspectRatio + "...", true);
        try
        {
            await StartCameraByGroupIdAsync(cameraItem.Tag.ToString() ?? "");
        }
        catch (Exception exception)
        {
            SetCameraStatus("Không đổi được khung hình: " + exception.Message, false);
        }
    }

    /// <summary>
    /// Height is width divided by the ratio, never below 260. Before layout ActualWidth is 0, so
    /// 760 is used: a 16/9 ratio then gives 427.5, while a 4/3 ratio on a 300-wide frame gives 225,
    /// which is raised to 260.
    /// </summary>
    private void ApplyCameraAspectRatio()
    {
        var ratio = GetSelectedAspectRatioValue();
        var width = CameraPreviewFrame.ActualWidth > 0 ? CameraPreviewFrame.ActualWidth : 760;
        CameraPreviewFrame.Height = Math.Max(260, width / ratio);
    }

    /// <summary>
    /// Recomputes the height whenever the frame's size changes, so the preview keeps the selected
    /// ratio as the window is resized.
    /// </summary>
    private void CameraPreviewFrame_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyCameraAspectRatio();
    }
}
