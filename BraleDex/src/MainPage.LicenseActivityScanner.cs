/*
 * Handles three jobs for the main page: turning license JSON into display text and making sure a
 * license key is selected and verified, drawing the recent-activity timeline, and scanning camera
 * frames for barcodes. EnsureSelectedLicenseAsync uses the stored key or picks the first usable
 * one, checks it with the API, activates the device when the reply says it is not registered, and
 * falls back to a fresh cached result on network or server errors. For scanning, frames arrive on
 * the frame reader's thread, are throttled and copied into a byte array, and decoded on a worker
 * task. ObserveScannedCode then runs on the UI dispatcher, where stable-read confirmation,
 * duplicate filtering and automatic start and stop of recording happen. _scanPending and
 * _lastScanTicks are shared across threads through Interlocked calls, so at most one decode is in
 * flight.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using BraleDex.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Keeps the first and last four characters of the trimmed key when it is longer than 8, e.g.
    /// "ABCD-1234-WXYZ" (14 chars) becomes "ABCD••••WXYZ". Keys of 8 characters or fewer show only
    /// bullets and reveal none of their characters. Null or blank input returns the not-selected
    /// label.
    /// </summary>
    private static string MaskLicenseKey(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return "Chưa chọn";
        }

        var value = licenseKey.Trim();
        return value.Length > 8
            ? $"{value[..4]}••••{value[^4..]}"
            : "••••";
    }

    /// <summary>
    /// Prefers name or title from a nested "package" object. When "package" is not an object, or
    /// has neither field, it tries the top-level keys package_name, package and type, and finally a
    /// fixed label. The `is { Length: &gt; 0 }` pattern sends both null and empty results to that
    /// label.
    /// </summary>
    private static string GetLicensePlanName(JsonObject license)
    {
        if (license["package"] is JsonObject package)
        {
            var packageName = FirstNonEmpty(package, "name", "title");
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                return packageName;
            }
        }

        return FirstNonEmpty(license, "package_name", "package", "type") is { Length: > 0 } fallback
            ? fallback
            : "Gói IxroVex";
    }

    /// <summary>
    /// Produces "used/max", e.g. "2/5". When only the maximum is known it shows "0/5". Without a
    /// maximum it shows "-", even if a used count exists.
    /// </summary>
    private static string GetLicenseDeviceUsage(JsonObject license)
    {
        var used = FirstNonEmpty(license, "used_devices", "activated_devices", "device_count");
        var max = FirstNonEmpty(license, "max_devices", "device_limit", "devices");

        if (!string.IsNullOrWhiteSpace(used) && !string.IsNullOrWhiteSpace(max))
        {
            return $"{used}/{max}";
        }

        if (!string.IsNullOrWhiteSpace(max))
        {
            return $"0/{max}";
        }

        return "-";
    }

    private static string GetLicenseDatesText(JsonObject license)
    {
        // The start date is the first non-empty of four timestamp keys in priority order. The end
        // date comes from the shared expiry lookup, and both go through DisplayDate.
        var start = DisplayDate(FirstNonEmpty(license, "activated_at", "purchased_at", "created_at", "starts_at"));
        var end = DisplayDate(GetLicenseExpiryText(license));
        return $"Ngày bắt đầu: {start} • Ngày kết thúc: {end}";
    }

    private static string DisplayLicenseStatus(string status)
    {
        // Matching is case-insensitive because of the lowercasing. An empty status gets the
        // unknown label, and any unrecognised status is shown exactly as received.
        return status.ToLowerInvariant() switch
        {
            "active" => "Đang hoạt động",
            "trial" => "Dùng thử",
            "expired" => "Hết hiệu lực",
            "locked" or "blocked" or "suspended" => "Tạm khóa",
            "invalid" => "Không hợp lệ",
            "" => "Không rõ",
            _ => status
        };
    }

    private static LicenseExpiryLevel GetLicenseExpiryLevel(JsonObject license)
    {
        // Negative or over 30 days means no warning. Over 7 up to 30 gives Warning, and 0 to 7
        // gives Critical; e.g. 10 days is Warning, 7 is Critical and 0 is Critical.
        var days = GetDaysRemaining(license);
        if (days < 0 || days > 30) return LicenseExpiryLevel.None;
        return days > 7 ? LicenseExpiryLevel.Warning : LicenseExpiryLevel.Critical;
    }

    private static string GetLicenseBadgeText(string status, JsonObject license)
    {
        // Any expiry level other than None replaces the status label with the expiring-soon text,
        // so an active license 5 days from expiry shows that text instead of its active label.
        return GetLicenseExpiryLevel(license) != LicenseExpiryLevel.None ? "Sắp hết hạn" : DisplayLicenseStatus(status);
    }

    /// <summary>
    /// Returns true when a usable license is confirmed. It returns false when no key can be found
    /// or the server rejects the key. A recent valid cache only counts on network failure or a 5xx
    /// reply.
    /// </summary>
    private async Task<bool> EnsureSelectedLicenseAsync()
    {
        var licenseKey = _settings.GetString("selectedLicenseKey");
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            licenseKey = await SelectFirstAvailableLicenseAsync();
        }

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }

        // Captured before any network call, so the fallbacks below reflect the cache as it was
        // when this check began.
        var hadFreshValidLicense = IsFreshCachedLicenseValid();
        JsonObject check;
        try
        {
            check = await _api.LicenseCheckAsync(licenseKey);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is caught here; a network failure is treated as valid only
            // if the cached check is still fresh.
            return hadFreshValidLicense;
        }

        if (IxroVexApiClient.IsValidResponse(check))
        {
            return true;
        }

        // A rejection caused by an unregistered device triggers one activation attempt. Activation
        // counts as successful if "success" is true or the reply passes the normal validity check.
        // The key is then re-checked and that answer is final.
        if (IsDeviceNotRegistered(check))
        {
            var activate = await _api.LicenseActivateAsync(licenseKey);
            if (activate["success"]?.GetValue<bool>() == true || IxroVexApiClient.IsValidResponse(activate))
            {
                check = await _api.LicenseCheckAsync(licenseKey);
                return IxroVexApiClient.IsValidResponse(check);
            }
        }

        // Falls back to the cache only for server errors (statusCode 500 or above). A missing or
        // non-numeric statusCode reads as 0, so those replies return false.
        return GetLongProperty(check, "statusCode") >= 500 && hadFreshValidLicense;
    }

    private async Task<string> SelectFirstAvailableLicenseAsync()
    {
        JsonArray licenses;
        try
        {
            licenses = IxroVexApiClient.GetLicensesNode(await _api.MemberLicensesAsync());
        }
        catch
        {
            // Any failure of the member-licenses call, not only network errors, falls back to the
            // cached list, or to an empty array when nothing is cached.
            licenses = _settings.Data["cachedLicensesData"] as JsonArray ?? [];
        }

        // Takes the first license that is currently usable and has a non-blank license_key. The
        // choice is saved as the selected key so later calls skip this lookup. Returns "" when
        // none qualifies.
        var selected = licenses
            .OfType<JsonObject>()
            .Where(IsLicenseCurrentlyUsable)
            .Select(license => GetStringProperty(license, "license_key", ""))
            .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));

        if (!string.IsNullOrWhiteSpace(selected))
        {
            _settings.SetString("selectedLicenseKey", selected);
            _settings.Save();
            return selected;
        }

        return "";
    }

    private bool IsFreshCachedLicenseValid()
    {
        if (_settings.Data["cachedLicenseData"] is not JsonObject license)
        {
            return false;
        }

        // Requires both a cached license object and a parseable last-check timestamp. Whether that
        // check is still fresh is decided by LicensePolicy against the current UTC time.
        return DateTimeOffset.TryParse(_settings.GetString("lastLicenseCheck"), out var checkedAt) &&
               LicensePolicy.IsFreshCachedLicenseValid(
                   license,
                   _settings.GetString("selectedLicenseKey"),
                   checkedAt,
                   DateTimeOffset.UtcNow);
    }

    private static bool IsDeviceNotRegistered(JsonObject response)
    {
        // Both messages are lowercased so the ordinal Contains checks match phrases regardless of
        // case. The last phrase is only looked for in the top-level message.
        var topMessage = GetStringProperty(response, "message", "").ToLowerInvariant();
        var nestedMessage = response["data"] is JsonObject data
            ? GetStringProperty(data, "message", "").ToLowerInvariant()
            : "";

        return topMessage.Contains("device not registered", StringComparison.Ordinal) ||
               nestedMessage.Contains("device not registered", StringComparison.Ordinal) ||
               topMessage.Contains("chưa được đăng ký", StringComparison.Ordinal) ||
               nestedMessage.Contains("chưa được đăng ký", StringComparison.Ordinal) ||
               topMessage.Contains("vui lòng ấn kích hoạt", StringComparison.Ordinal);
    }

    /// <summary>
    /// A missing key or JSON null returns the fallback. A node of another kind, such as a number,
    /// makes GetValue&lt;string&gt; throw; this is caught and also returns the fallback, so {"x":
    /// 5} read as "x" gives the fallback, not "5".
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

    private static bool GetBoolProperty(JsonObject source, string key, bool fallback)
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
    /// Same pattern for integers. A number stored as a JSON string, e.g. "500", cannot be read as
    /// long and yields the fallback (0 by default).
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

    private void RenderActivityList()
    {
        // Items are rebuilt from scratch on every call rather than updated in place.
        ActivityList.Items.Clear();

        if (_activityStore.Entries.Count == 0)
        {
            ActivityList.Items.Add(CreateActivityTimelineItem("app", "Chưa có hoạt động nào", DateTimeOffset.Now, false));
            return;
        }

        // Shows at most 8 entries in store order. The connector line is drawn under every item
        // except the last shown, e.g. with 3 entries only the first two get a line.
        var entries = _activityStore.Entries.Take(8).ToList();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            ActivityList.Items.Add(CreateActivityTimelineItem(entry.Type, entry.Message, entry.Timestamp, index < entries.Count - 1));
        }
    }

    /// <summary>
    /// Builds one timeline row: a 34-pixel marker column holding a 22-pixel circle, and a
    /// star-sized text column with the message and its time.
    /// </summary>
    private static FrameworkElement CreateActivityTimelineItem(string type, string message, DateTimeOffset timestamp, bool showLine)
    {
        var item = new Grid
        {
            MinHeight = 54,
            Margin = new Thickness(0, 0, 0, 4)
        };
        item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var markerHost = new Grid();
        if (showLine)
        {
            // The connector starts 24 pixels down, just under the marker. Its negative bottom
            // margin extends it 10 pixels past the row so it reaches the next row's marker across
            // the 4-pixel gap.
            markerHost.Children.Add(new Border
            {
                Width = 2,
                Margin = new Thickness(0, 24, 0, -10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240))
            });
        }
        // Added after the connector so the circle is drawn on top of the line.
        markerHost.Children.Add(new Border
        {
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(GetActivityColor(type)),
            CornerRadius = new CornerRadius(11),
            Child = new FontIcon
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Glyph = GetActivityGlyph(type),
                FontSize = 11,
                Foreground = new SolidColorBrush(Colors.White)
            }
        });
        item.Children.Add(markerHost);

        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 31, 41, 55)),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Formats as 24-hour time followed by day/month/year, e.g. "14:05 - 03/07/2024".
        content.Children.Add(new TextBlock
        {
            Text = timestamp.ToString("HH:mm - dd/MM/yyyy"),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128)),
            FontSize = 12
        });
        Grid.SetColumn(content, 1);
        item.Children.Add(content);

        return item;
    }

    private static Windows.UI.Color GetActivityColor(string type)
    {
        // Matching is exact and case-sensitive; unknown types get the default colour. Start and
        // stop of recording share one colour.
        return type switch
        {
            "login" => Windows.UI.Color.FromArgb(255, 16, 185, 129),
            "logout" => Windows.UI.Color.FromArgb(255, 100, 116, 139),
            "settings" => Windows.UI.Color.FromArgb(255, 249, 115, 22),
            "license" => Windows.UI.Color.FromArgb(255, 139, 92, 246),
            "recording-start" or "recording-stop" => Windows.UI.Color.FromArgb(255, 59, 130, 246),
            "video-delete" => Windows.UI.Color.FromArgb(255, 220, 38, 38),
            _ => Windows.UI.Color.FromArgb(255, 245, 166, 35)
        };
    }

    private static string GetActivityGlyph(string type)
    {
        // Follows the same type keys and default as the colour mapping so marker colour and icon
        // stay paired.
        return type switch
        {
            "login" => "\uE8B7",
            "logout" => "\uE8AC",
            "settings" => "\uE713",
            "license" => "\uE8D7",
            "recording-start" or "recording-stop" => "\uE714",
            "video-delete" => "\uE74D",
            _ => "\uE81C"
        };
    }

    /// <summary>
    /// Tries the normal stop path first. If that throws, it tears down by hand, clearing the ready
    /// flag first so FrameArrived ignores further frames, then releasing the reader, the capture
    /// and the preview source.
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

    private void DetachCameraPreviewPlayer()
    {
        // Paused and detached from the element before disposal. Clearing the field lets
        // AttachCameraPreviewPlayer build a new player later.
        _mediaPlayer?.Pause();
        CameraPreviewPlayer.SetMediaPlayer(null);
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
    }

    private void AttachCameraPreviewPlayer()
    {
        // Does nothing without a frame source or when a player already exists, so repeated calls
        // never stack players.
        if (_previewFrameSource is null || _mediaPlayer is not null)
        {
            return;
        }

        _mediaPlayer = new MediaPlayer
        {
            AutoPlay = false,
            RealTimePlayback = true,
            Source = MediaSource.CreateFromMediaFrameSource(_previewFrameSource)
        };
        CameraPreviewPlayer.SetMediaPlayer(_mediaPlayer);
        _mediaPlayer.Play();
        CameraEmptyState.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs on the frame reader's thread, not the UI thread. Each path that does not hand work to
    /// Task.Run must reset _scanPending, otherwise every later frame is skipped.
    /// </summary>
    private void ScanFrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (!_cameraReady)
        {
            return;
        }

        var now = Environment.TickCount64;
        var dynamicInterval = _isRecording ? RecordingScanIntervalMilliseconds : ScanIntervalMilliseconds;
        // Throttles by elapsed ticks, using a different interval while recording.
        if (now - Interlocked.Read(ref _lastScanTicks) < dynamicInterval)
        {
            return;
        }

        // Claims the single decode slot. Frames arriving while a decode is in flight are dropped,
        // and the scan time is only updated once the slot is won.
        if (Interlocked.CompareExchange(ref _scanPending, 1, 0) != 0)
        {
            return;
        }

        Interlocked.Exchange(ref _lastScanTicks, now);

        try
        {
            using var frameReference = sender.TryAcquireLatestFrame();
            var sourceBitmap = frameReference?.VideoMediaFrame?.SoftwareBitmap;
            if (sourceBitmap is null)
            {
                UpdateScanStatus("Scanner: không lấy được frame camera");
                Interlocked.Exchange(ref _scanPending, 0);
                return;
            }

            using var bitmap = SoftwareBitmap.Convert(sourceBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            // The pixels are copied into a managed array because the bitmap is disposed when this
            // block ends, while decoding continues on the worker task. The checked size throws
            // OverflowException for huge frames, and the catch below handles it.
            var pixels = new byte[checked(width * height * 4)];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            UpdateScanStatus($"Scanner: dang quet {width}x{height}");

            _ = Task.Run(() =>
            {
                try
                {
                    var decoded = TryDecodeFast(pixels, width, height);
                    // The result goes back to the UI thread, and the slot is released in finally
                    // even when decoding throws.
                    DispatcherQueue.TryEnqueue(() => ObserveScannedCode(decoded, pixels, width, height));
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
    /// Tries the linear-barcode reader on the centre crop first. Only when that gives nothing
    /// reliable does it run the QR reader on the full frame. Returns null if neither passes.
    /// </summary>
    private string? TryDecodeFast(byte[] pixels, int width, int height)
    {
        var (cropPx, cropW, cropH) = ExtractCenterCrop(pixels, width, height);
        var linear = _linearBarcodeReader.Decode(cropPx, cropW, cropH, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        var linearCode = linear == null ? null : SelectBestScanCode([linear]);
        if (linearCode is not null) return linearCode;

        var qr = _qrCodeReader.Decode(pixels, width, height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        return qr == null ? null : SelectBestScanCode([qr]);
    }

    /// <summary>
    /// Cuts out the middle three quarters of the width and half of the height. For 640x480 the crop
    /// is 480x240 at left 80, top 120, with a 1920-byte stride; row r is copied from byte offset
    /// ((120 + r) * 640 + 80) * 4. Max(1, …) keeps tiny frames at least one pixel wide and tall.
    /// </summary>
    private static (byte[] Pixels, int Width, int Height) ExtractCenterCrop(byte[] source, int width, int height)
    {
        var cropWidth = Math.Max(1, width * 3 / 4);
        var cropHeight = Math.Max(1, height / 2);
        var left = (width - cropWidth) / 2;
        var top = (height - cropHeight) / 2;
        var stride = cropWidth * 4;
        var crop = new byte[checked(stride * cropHeight)];

        for (var row = 0; row < cropHeight; row++)
        {
            Buffer.BlockCopy(source, ((top + row) * width + left) * 4, crop, row * stride, stride);
        }

        return (crop, cropWidth, cropHeight);
    }

    /// <summary>
    /// Trims each result, drops blank or unreliable ones and returns the highest-priority code, or
    /// null. Ties keep input order because OrderByDescending is stable. In this file it is called
    /// with one result at a time.
    /// </summary>
    private static string? SelectBestScanCode(IEnumerable<ZXing.Result> results)
    {
        return results
            .Where(result => !string.IsNullOrWhiteSpace(result.Text))
            .Select(result => new { Result = result, Code = NormalizeScanText(result.Text) })
            .Where(item => IsReliableScanResult(item.Code, item.Result.BarcodeFormat))
            .OrderByDescending(item => ScanPriority(item.Code, item.Result.BarcodeFormat))
            .Select(item => item.Code)
            .FirstOrDefault();
    }

    private static string NormalizeScanText(string text)
    {
        return text.Trim();
    }

    private static bool IsReliableScanResult(string code, ZXing.BarcodeFormat format)
    {
        // Two-dimensional formats carry their own error correction, so any non-empty text is
        // accepted.
        if (format is ZXing.BarcodeFormat.AZTEC or ZXing.BarcodeFormat.DATA_MATRIX or ZXing.BarcodeFormat.PDF_417 or ZXing.BarcodeFormat.QR_CODE)
        {
            return code.Length > 0;
        }

        var numeric = code.All(char.IsDigit);
        // One-dimensional rules: EAN-13, UPC-A and EAN-8 need an exact length and a valid check
        // digit. UPC-E needs 6 or 8 digits, and ITF an even count of at least 10. For Codabar and
        // Code 39/93/128 all-digit text must be at least 10 long while text with any other
        // character passes; e.g. Code 128 "12345" is rejected but "AB1" is accepted.
        return format switch
        {
            ZXing.BarcodeFormat.EAN_13 => numeric && code.Length == 13 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.UPC_A => numeric && code.Length == 12 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.EAN_8 => numeric && code.Length == 8 && HasValidGs1Checksum(code),
            ZXing.BarcodeFormat.UPC_E => numeric && code.Length is 6 or 8,
            ZXing.BarcodeFormat.ITF => numeric && code.Length >= 10 && code.Length % 2 == 0,
            ZXing.BarcodeFormat.CODABAR or ZXing.BarcodeFormat.CODE_39 or ZXing.BarcodeFormat.CODE_93 or ZXing.BarcodeFormat.CODE_128 => !numeric || code.Length >= 10,
            _ => code.Length >= 10
        };
    }

    private static int ScanPriority(string code, ZXing.BarcodeFormat format)
    {
        // QR ranks 1000 and other 2D formats 900. EAN-13 gives 813, UPC-A 762, EAN-8 658, and
        // UPC-E 656 or 658; any other format scores only its length, so it always ranks below
        // these.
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
    /// Weights digits 3, 1, 3, … moving left from the one before the check digit. For "96385074":
    /// 7·3+0·1+5·3+8·1+3·3+6·1+9·3 = 86, and (10 − 6) % 10 = 4 matches the last digit. The outer %
    /// 10 turns a sum ending in 0 into check digit 0. Callers check that all characters are digits
    /// first.
    /// </summary>
    private static bool HasValidGs1Checksum(string digits)
    {
        var sum = 0;
        var multiplier = 3;
        for (var index = digits.Length - 2; index >= 0; index--)
        {
            sum += (digits[index] - '0') * multiplier;
            multiplier = multiplier == 3 ? 1 : 3;
        }

        var check = (10 - sum % 10) % 10;
        return check == digits[^1] - '0';
    }

    private void UpdateScanStatus(string message)
    {
        var now = Environment.TickCount64;
        // Allows one update per 2000 ms across all callers. Messages inside the window are
        // dropped, not queued.
        if (now - Interlocked.Read(ref _lastScanStatusTicks) < 2000)
        {
            return;
        }

        Interlocked.Exchange(ref _lastScanStatusTicks, now);
        DispatcherQueue.TryEnqueue(() =>
        {
            // While recording the badge is left alone, although the 2-second window was still used
            // up by this call.
            if (_isRecording) return;
            CameraStateBadge.Text = NormalizeScanStatusForBadge(message);
        });
    }

    private static string NormalizeScanStatusForBadge(string message)
    {
        // Any message containing one of the failure words maps to the needs-check label;
        // everything else shows as scanning. The detailed text never reaches the badge.
        if (message.Contains("không", StringComparison.OrdinalIgnoreCase)
            || message.Contains("loi", StringComparison.OrdinalIgnoreCase)
            || message.Contains("lỗi", StringComparison.OrdinalIgnoreCase))
        {
            return "Cần kiểm tra";
        }

        return "Đang quét";
    }

    /// <summary>
    /// Runs on the UI thread for every decoded frame, including frames with no code. Results are
    /// ignored unless the app shell and camera page are visible and the process is in the
    /// foreground.
    /// </summary>
    private void ObserveScannedCode(string? code, byte[] pixels, int width, int height)
    {
        var now = Environment.TickCount64;
        if (AppShell.Visibility != Visibility.Visible ||
            CameraPage.Visibility != Visibility.Visible ||
            !IsCurrentProcessForeground())
        {
            return;
        }

        // While recording, every frame, null code included, goes to the recording gate. When the
        // gate signals, the first thumbnail is kept and a 1500 ms stop countdown starts. The
        // countdown only starts while _qrStopCountdownUntilTicks is zero, so repeated signals do
        // not start a second one.
        if (_isRecording && _scanRecordingGate.Observe(code, now))
        {
            _pendingScanThumbnail ??= new ScanThumbnailFrame(pixels, width, height);
            if (Interlocked.Read(ref _qrStopCountdownUntilTicks) == 0)
            {
                Interlocked.Exchange(ref _qrStopCountdownUntilTicks, now + 1500);
                _ = CountdownAndStopRecordingAsync(_autoScanTriggerCode);
            }
            return;
        }

        if (code is null || !ConfirmStableScan(code, now))
        {
            return;
        }

        // After a stop triggered by a code, that same code (case-insensitive) cannot auto-start
        // recording again until the suppression deadline passes.
        if (!_isRecording &&
            _settings.GetBool("autoRecordOnScan") &&
            code.Equals(_suppressAutoStartCode, StringComparison.OrdinalIgnoreCase) &&
            now < Interlocked.Read(ref _suppressAutoStartUntilTicks))
        {
            SetCameraStatus("Đã dừng quay bằng mã này. Nhấc mã ra khỏi camera trước khi quét lại.", true);
            return;
        }

        // Add reports false for a code already collected, so the chip list and count only grow
        // with new codes.
        if (!_scannedCodes.Add(code))
        {
            return;
        }

        ScannedCodesList.Items.Add(CreateScannedCodeChip(code));
        CodeCountText.Text = $"{_scannedCodes.Count} mã";
        SetCameraStatus($"Đã quét mã: {code}", true);

        // The confirming frame becomes the thumbnail, the suppression is cleared, and the code is
        // remembered as the trigger that a later stop countdown will use.
        if (!_isRecording && _settings.GetBool("autoRecordOnScan"))
        {
            _pendingScanThumbnail = new ScanThumbnailFrame(pixels, width, height);
            _suppressAutoStartCode = "";
            _autoScanTriggerCode = code;
            _ = StartRecordingAsync(RecordingStartSource.AutoScan);
        }
    }

    /// <summary>
    /// A code is confirmed only after StableScanRequiredDetections reads of the same code
    /// (case-insensitive). Each read must come within 1500 ms of the previous one, and all must
    /// fall within 1500 ms of the first. With 3 required, reads at 0, 400 and 800 ms confirm at
    /// 800. A different code, a gap over 1500 ms or a read over 1500 ms after the first restarts
    /// the count at 1.
    /// </summary>
    private bool ConfirmStableScan(string code, long nowTicks)
    {
        // With a required count of 1 or less, every read confirms immediately and any partial
        // count is cleared.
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
            // Each restart of the count tells the user to hold the code steady.
            SetCameraStatus($"Đã thấy mã: {code}. Giữ mã ổn định để xác nhận.", true);
            return false;
        }

        _stableScanCount++;
        _stableScanLastTicks = nowTicks;

        if (_stableScanCount < StableScanRequiredDetections ||
            nowTicks - _stableScanFirstTicks > 1500)
        {
            return false;
        }

        // State is cleared after confirming. With 3 required, reads at 0, 400 and 800 ms confirm,
        // and a read of the same code at 1200 ms starts a new count at 1.
        _stableScanCount = 0;
        _stableScanCandidate = "";
        return true;
    }
}
