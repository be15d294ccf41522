/*
 * Renders the account's license state across the main page: the home banner, sidebar badge,
 * account badge, the license list and the admin devices panel. Most of it reads cached license
 * JSON from _settings.Data ("cachedLicenseData" for the current license, "cachedLicensesData" for
 * the list) and turns it into brushes and labels. Expiry is worked out in one chain:
 * GetDaysRemaining feeds GetLicenseExpiryLevel, which drives banner text, row colours and badge
 * labels. EnsureSelectedLicenseAsync is the network path: it checks the selected key with the API,
 * tries an activation when the device is not registered, and falls back to the cached validity
 * when the server can't be reached or fails.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraleDex.Services;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// The banner stays visible in every case except one: a cached license that passes
    /// IsValidResponse, is not a trial and has no expiry level. A valid license gets green styling
    /// with the renew label and the upgrade button. Anything else gets red styling with the buy
    /// label and no upgrade button.
    /// </summary>
    private void UpdateHomeLicenseBanner()
    {
        var license = _settings.Data["cachedLicenseData"] as JsonObject;
        var selectedLicense = _settings.GetString("selectedLicenseKey", "");
        if (license != null && IxroVexApiClient.IsValidResponse(license))
        {
            var trial = IsTrialLicense(license);
            var daysRemaining = GetDaysRemaining(license);
            var expiryLevel = GetLicenseExpiryLevel(license);
            if (!trial && expiryLevel == LicenseExpiryLevel.None)
            {
                HomeLicenseBanner.Visibility = Visibility.Collapsed;
                return;
            }
            HomeLicenseBanner.Visibility = Visibility.Visible;
            HomePrimaryLicenseButtonText.Text = "Gia hạn Ngay";
            HomeUpgradeLicenseButton.Visibility = Visibility.Visible;
            HomeLicenseBanner.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(245, 236, 253, 245));
            HomeLicenseBanner.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 167, 243, 208));
            HomeLicenseBannerIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 5, 150, 105));
            HomeLicenseBannerText.Foreground = HomeLicenseBannerIcon.Foreground;
            // Expiry text takes priority over trial text. Math.Max keeps the trial message from
            // showing a negative count when days_remaining or the expiry date is already past.
            HomeLicenseBannerText.Text = expiryLevel != LicenseExpiryLevel.None
                ? $"Sắp hết hạn - còn {Math.Max(0, daysRemaining)} ngày."
                : (trial ? $"Bạn đang dùng License Trial - còn {Math.Max(0, daysRemaining)} ngày." : "License đang hoạt động.");
            return;
        }
        HomeLicenseBanner.Visibility = Visibility.Visible;
        HomePrimaryLicenseButtonText.Text = "Mua License Ngay";
        HomeUpgradeLicenseButton.Visibility = Visibility.Collapsed;
        HomeLicenseBanner.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(245, 254, 242, 242));
        HomeLicenseBanner.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 252, 165, 165));
        HomeLicenseBannerIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 28, 28));
        HomeLicenseBannerText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 27, 27));
        // A null cache gets the "no license or not checked" text. A cached object that fails
        // validation shows its own "message" field, or a default text when that field is absent.
        HomeLicenseBannerText.Text = license == null ? "Tài khoản chưa có license hoặc chưa kiểm tra license." : GetStringProperty(license, "message", "License hết hạn hoặc thiết bị chưa được kích hoạt.");
    }

    /// <summary>
    /// Checks three things, none case-sensitive: an exact "trial" type, or "trial" or the localized
    /// trial phrase anywhere in the package string. For example, a package of "Pro Trial" counts as
    /// a trial even when type is "standard".
    /// </summary>
    private static bool IsTrialLicense(JsonObject license)
    {
        var type = GetStringProperty(license, "type", "");
        var package = GetStringProperty(license, "package", "");
        return type.Equals("trial", StringComparison.OrdinalIgnoreCase)
            || package.Contains("trial", StringComparison.OrdinalIgnoreCase)
            || package.Contains("dùng thử", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same validity test as UpdateHomeLicenseBanner, so the action always matches the
    /// button label it set. A valid license goes to renew, anything else to upgrade.
    /// </summary>
    private void HomePrimaryLicense_Click(object sender, RoutedEventArgs e)
    {
        var license = _settings.Data["cachedLicenseData"] as JsonObject;
        if (license != null && IxroVexApiClient.IsValidResponse(license))
        {
            Renew_Click(sender, e);
            return;
        }
        Upgrade_Click(sender, e);
    }

    /// <summary>
    /// Prefers the server's days_remaining. GetValue&lt;int&gt; throws when the node is not an
    /// integer value, such as a string or an object, and the empty catch then falls through to the
    /// expiry date.
    /// </summary>
    private static int GetDaysRemaining(JsonObject license)
    {
        try
        {
            var node = license["days_remaining"];
            if (node != null) return node.GetValue<int>();
        }
        catch
        {
        }
        var expiryText = GetLicenseExpiryText(license);
        if (DateTimeOffset.TryParse(expiryText, out var expiry))
        {
            // The result is rounded up. An expiry 36 hours ahead gives 1.5 days and returns 2. One
            // that passed 12 hours ago gives -0.5, which rounds to 0 and still counts as Critical.
            return (int)Math.Ceiling((expiry - DateTimeOffset.Now).TotalDays);
        }
        // With no usable date the count is int.MaxValue. GetLicenseExpiryLevel maps that to None,
        // so such licenses never show as expiring.
        return int.MaxValue;
    }

    /// <summary>
    /// Only the badge text depends on expiryLevel, and "expiring" wins over active/inactive. The
    /// badge colours follow valid alone.
    /// </summary>
    private void UpdateSidebarLicense(string licenseKey, string status, bool valid, LicenseExpiryLevel expiryLevel = LicenseExpiryLevel.None)
    {
        SidebarLicenseText.Text = valid ? "License đang sử dụng" : "License cần kiểm tra";
        SidebarLicenseBadgeText.Text = expiryLevel != LicenseExpiryLevel.None ? "Sắp hết hạn" : (valid ? "Đang hoạt động" : "Chưa kích hoạt");
        SidebarLicenseBadge.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(valid ? Windows.UI.Color.FromArgb(255, 236, 253, 245) : Windows.UI.Color.FromArgb(255, 255, 247, 237));
        SidebarLicenseBadge.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(valid ? Windows.UI.Color.FromArgb(255, 167, 243, 208) : Windows.UI.Color.FromArgb(255, 253, 186, 116));
        SidebarLicenseBadgeText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(valid ? Windows.UI.Color.FromArgb(255, 5, 150, 105) : Windows.UI.Color.FromArgb(255, 234, 88, 12));
    }

    /// <summary>
    /// Returns the first character of the trimmed value, uppercased invariantly; for example "
    /// minh" gives "M". Null or blank input gives "U".
    /// </summary>
    private static string GetAvatarInitial(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "U" : value.Trim()[0].ToString().ToUpperInvariant();
    }

    /// <summary>
    /// The panel is shown only for a member that IsAdminMember accepts. The device name and id come
    /// from DeviceInfoProvider, and the usage line comes from the license, with a placeholder text
    /// when the license is null.
    /// </summary>
    private void HydrateAdminDevicesPanel(JsonObject? member, JsonObject? license)
    {
        if (member == null || !IsAdminMember(member))
        {
            AdminDevicesPanel.Visibility = Visibility.Collapsed;
            return;
        }
        AdminDevicesPanel.Visibility = Visibility.Visible;
        AdminCurrentDeviceText.Text = DeviceInfoProvider.GetDeviceName(null);
        AdminDeviceIdText.Text = DeviceInfoProvider.GetDeviceId();
        AdminDeviceLimitText.Text = license == null ? "Chưa có dữ liệu license" : GetLicenseDeviceUsage(license);
    }

    /// <summary>
    /// Any one of three boolean flags is enough. Failing that, the first non-empty role-like field
    /// is matched by substring, so values such as "superadmin" or "Administrator" also qualify.
    /// </summary>
    private static bool IsAdminMember(JsonObject member)
    {
        if (GetBoolProperty(member, "is_admin", false) || GetBoolProperty(member, "isAdmin", false) || GetBoolProperty(member, "admin", false)) return true;
        var role = FirstNonEmpty(member, "role", "user_role", "type", "account_type");
        return string.Join(" ", role).Contains("admin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank text falls back to the invalid label. The colours come from valid: green for valid,
    /// red otherwise.
    /// </summary>
    private void SetAccountLicenseBadge(string text, bool valid, LicenseExpiryLevel expiryLevel = LicenseExpiryLevel.None)
    {
        LicenseBadgeText.Text = string.IsNullOrWhiteSpace(text) ? "Không hợp lệ" : text;
        var background = valid ? Windows.UI.Color.FromArgb(255, 236, 253, 245) : Windows.UI.Color.FromArgb(255, 254, 242, 242);
        var border = valid ? Windows.UI.Color.FromArgb(255, 167, 243, 208) : Windows.UI.Color.FromArgb(255, 254, 202, 202);
        var foreground = valid ? Windows.UI.Color.FromArgb(255, 4, 120, 87) : Windows.UI.Color.FromArgb(255, 220, 38, 38);
        if ((expiryLevel == LicenseExpiryLevel.Warning || expiryLevel == LicenseExpiryLevel.Critical) && valid)
        {
            background = Windows.UI.Color.FromArgb(255, 236, 253, 245);
            border = Windows.UI.Color.FromArgb(255, 167, 243, 208);
            foreground = Windows.UI.Color.FromArgb(255, 4, 120, 87);
        }
        LicenseBadgeBorder.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(background);
        LicenseBadgeBorder.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(border);
        LicenseBadgeText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(foreground);
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call. Entries in the cached array that are not JSON
    /// objects are dropped by OfType. The count label counts only licenses that LicensePolicy
    /// accepts at the current UTC time, so expired or blocked entries neither show nor count.
    /// </summary>
    private void RenderAccountLicenseList(string selectedLicense)
    {
        LicenseListView.Items.Clear();
        var licenses = (_settings.Data["cachedLicensesData"] as JsonArray) ?? new JsonArray();
        var usableLicenses = licenses.OfType<JsonObject>().Where(IsLicenseCurrentlyUsable).ToList();
        LicenseUsageText.Text = $"{usableLicenses.Count} license";
        // With no usable license, a single placeholder Border is added in place of rows, and the
        // method returns before the row loop.
        if (usableLicenses.Count == 0)
        {
            LicenseListView.Items.Add(new Border
            {
                Padding = new Microsoft.UI.Xaml.Thickness(16),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 250, 252)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Child = new TextBlock { Text = "Tài khoản chưa có license nào. Nhấn Nâng cấp hoặc Gia hạn để quản lý trên website.", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139)), TextWrapping = TextWrapping.Wrap }
            });
            return;
        }
        foreach (var license in usableLicenses)
        {
            // Each row sits in a ListViewItem with zero padding and stretched content, so the card
            // from CreateAccountLicenseItem fills the full width.
            LicenseListView.Items.Add(new ListViewItem
            {
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 10),
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                Content = CreateAccountLicenseItem(license, selectedLicense)
            });
        }
    }

    /// <summary>
    /// A row counts as selected only when its key is non-blank and matches selectedLicense,
    /// ignoring case. The background follows a fixed priority: expiring (green) beats selected
    /// (blue), which beats the neutral colour. The same order sets the border colour, and selection
    /// alone makes the border 2 wide instead of 1.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement CreateAccountLicenseItem(JsonObject license, string selectedLicense)
    {
        var licenseKey = GetStringProperty(license, "license_key", "");
        var selected = !string.IsNullOrWhiteSpace(licenseKey) && string.Equals(licenseKey, selectedLicense, StringComparison.OrdinalIgnoreCase);
        // A license with no status field is labelled as active.
        var status = GetStringProperty(license, "status", "active");
        var expiryText = GetLicenseExpiryText(license);
        var daysRemaining = GetDaysRemaining(license);
        var expiryLevel = GetLicenseExpiryLevel(license);
        var expiring = expiryLevel != LicenseExpiryLevel.None;
        var rowBackground = expiring ? Windows.UI.Color.FromArgb(255, 236, 253, 245) : (selected ? Windows.UI.Color.FromArgb(255, 239, 246, 255) : Windows.UI.Color.FromArgb(255, 248, 250, 252));

        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 12,
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(rowBackground)
        };
        // The grid has three columns: the icon is auto-sized in column 0 by default, the info
        // stack fills column 1, and the select button is auto-sized in column 2.
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 247, 237)),
            Child = new FontIcon { Glyph = "\uE8D7", FontSize = 18, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11)), FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets") }
        };
        grid.Children.Add(icon);

        var info = new StackPanel { Spacing = 4 };
        info.Children.Add(new TextBlock { Text = GetLicensePlanName(license), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 24, 39)) });
        info.Children.Add(new TextBlock
        {
            Text = $"{MaskLicenseKey(licenseKey)} • {GetLicenseBadgeText(status, license)} • Hết hạn: {DisplayValue(DisplayDate(expiryText))}",
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        // The first non-empty field among several order and invoice names is used. The button
        // shows it with a label but copies only the raw code.
        var orderCode = FirstNonEmpty(license, "order_code", "invoice_code", "invoice_number", "order_id", "tracking_code");
        if (!string.IsNullOrWhiteSpace(orderCode))
        {
            info.Children.Add(CreateCopyTextButton("Mã vận đơn: " + orderCode, orderCode));
        }
        // Expiry banner — only when it is actually near (≤30 days).
        if (expiryLevel != LicenseExpiryLevel.None)
        {
            // The level is None for negative counts, so daysRemaining is at least 0 here. A count
            // of 0 shows the text without a number.
            info.Children.Add(new TextBlock
            {
                Text = daysRemaining <= 0 ? "Sắp hết hạn" : $"Sắp hết hạn - còn {daysRemaining} ngày",
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 5, 150, 105)),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
        }
        grid.Children.Add(info);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(info, 1);

        // Tag carries the full key for SelectLicenseButton_Click. The button is disabled for the
        // license already in use and for rows without a key.
        var selectButton = new Button
        {
            Tag = licenseKey,
            MinWidth = 88,
            Height = 36,
            Content = selected ? "Đang dùng" : "Chọn",
            Style = (Microsoft.UI.Xaml.Style)Resources["SecondaryButtonStyle"],
            IsEnabled = !selected && !string.IsNullOrWhiteSpace(licenseKey)
        };
        // The automation id and name use the masked key, so the full key never appears in them.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(selectButton, "license-select-" + MaskLicenseKey(licenseKey));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(selectButton, "Chọn license " + MaskLicenseKey(licenseKey));
        selectButton.Click += SelectLicenseButton_Click;
        grid.Children.Add(selectButton);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(selectButton, 2);

        return new Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(expiring ? Windows.UI.Color.FromArgb(255, 167, 243, 208) : (selected ? Windows.UI.Color.FromArgb(255, 59, 130, 246) : Windows.UI.Color.FromArgb(255, 226, 232, 240))),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1),
            Child = grid
        };
    }

    /// <summary>
    /// Builds a borderless, transparent, link-coloured button. Tag holds the value to copy while
    /// the TextBlock shows the label. The method is static, so its handler must be static as well.
    /// </summary>
    private static Button CreateCopyTextButton(string label, string value)
    {
        var button = new Button
        {
            Tag = value,
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Content = new TextBlock
            {
                Text = label,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 37, 99, 235)),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            }
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Sao chép " + label);
        button.Click += CopyTextButton_Click;
        return button;
    }

    /// <summary>
    /// Ignores senders whose Tag is not a non-blank string. After copying, the label shows "Đã
    /// copy" for 900 ms and is then restored.
    /// </summary>
    private static async void CopyTextButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string value } || string.IsNullOrWhiteSpace(value)) return;
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(value);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // The text check stops a second click during the 900 ms from saving "Đã copy" as the text
        // to restore, which would leave the label stuck.
        if (sender is Button b && b.Content is TextBlock tb && tb.Text != "Đã copy")
        {
            var originalText = tb.Text;
            tb.Text = "Đã copy";
            await Task.Delay(900);
            tb.Text = originalText;
        }
    }

    private static string DisplayValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// The current time is passed as UTC, so the usability check does not depend on the machine's
    /// time zone.
    /// </summary>
    private static bool IsLicenseCurrentlyUsable(JsonObject license) =>
        LicensePolicy.IsCurrentlyUsable(license, DateTimeOffset.UtcNow);

    private static string GetLicenseExpiryText(JsonObject license)
    {
        // Field names are tried in this order, and the first non-empty one wins. GetDaysRemaining
        // and the date displays all rely on this one lookup.
        return FirstNonEmpty(license, "expires_at", "expired_at", "expire_at", "expiry_at", "end_date", "ends_at", "valid_until");
    }

    /// <summary>
    /// A parsed value is shown as day/month/year in its own parsed offset. Text that does not parse
    /// is returned unchanged.
    /// </summary>
    private static string DisplayDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "-";
        if (DateTimeOffset.TryParse(value, out var parsed))
        {
            return parsed.ToString("dd/MM/yyyy");
        }
        return value;
    }

    /// <summary>
    /// Keys of 8 characters or fewer are fully hidden, because showing the first and last 4 would
    /// reveal all of them. Longer keys keep their first 4 and last 4; for example, a 12-character
    /// key shows characters 1–4 and 9–12.
    /// </summary>
    private static string MaskLicenseKey(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return "Chưa chọn";
        var key = licenseKey.Trim();
        return key.Length <= 8 ? "••••" : key[..4] + "••••" + key[^4..];
    }

    /// <summary>
    /// "package" may be an object carrying name or title, or a plain value. When the object has
    /// neither, the lookup falls back to the flat fields and then to a fixed default name.
    /// </summary>
    private static string GetLicensePlanName(JsonObject license)
    {
        if (license["package"] is JsonObject package)
        {
            var packageName = FirstNonEmpty(package, "name", "title");
            if (!string.IsNullOrWhiteSpace(packageName)) return packageName;
        }
        return FirstNonEmpty(license, "package_name", "package", "type") is { Length: > 0 } packageValue ? packageValue : "Gói IxroVex";
    }

    /// <summary>
    /// For example, used "2" with max "3" gives "2/3". If only the limit is known, used is shown as
    /// 0. Without a limit the result is "-", even if a used count exists.
    /// </summary>
    private static string GetLicenseDeviceUsage(JsonObject license)
    {
        var used = FirstNonEmpty(license, "used_devices", "activated_devices", "device_count");
        var max = FirstNonEmpty(license, "max_devices", "device_limit", "devices");
        if (!string.IsNullOrWhiteSpace(used) && !string.IsNullOrWhiteSpace(max))
        {
            return used + "/" + max;
        }
        if (!string.IsNullOrWhiteSpace(max))
        {
            return "0/" + max;
        }
        return "-";
    }

    private static string GetLicenseDatesText(JsonObject license)
    {
        // The start date comes from the first non-empty activation, purchase, creation or start
        // field, and the end date comes from the shared expiry lookup. Missing values show as "-".
        var start = DisplayDate(FirstNonEmpty(license, "activated_at", "purchased_at", "created_at", "starts_at"));
        var end = DisplayDate(GetLicenseExpiryText(license));
        return "Ngày bắt đầu: " + start + " • Ngày kết thúc: " + end;
    }

    private static string DisplayLicenseStatus(string status)
    {
        // The status is lowercased invariantly before matching, so "ACTIVE" maps like "active".
        // Statuses not listed are shown exactly as received.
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
        var daysRemaining = GetDaysRemaining(license);
        // Counts from 0 to 7 are Critical and 8 to 30 are Warning; negative counts and anything
        // above 30 give None. For example, 7 is Critical, 8 is Warning, and 31 or -1 is None.
        if (daysRemaining < 0 || daysRemaining > 30) return LicenseExpiryLevel.None;
        return daysRemaining <= 7 ? LicenseExpiryLevel.Critical : LicenseExpiryLevel.Warning;
    }

    private static string GetLicenseBadgeText(string status, JsonObject license)
    {
        var level = GetLicenseExpiryLevel(license);
        // An expiring license shows the expiring label in place of its mapped status.
        return level != LicenseExpiryLevel.None ? "Sắp hết hạn" : DisplayLicenseStatus(status);
    }
    
    /// <summary>
    /// With no stored selection, the first available license is picked, and the method returns
    /// false if there is none. The order of outcomes is: a valid check returns true; "device not
    /// registered" triggers an activation followed by a re-check; a server error of 500 or above
    /// returns true only if the cache was fresh and valid; every other response returns false.
    /// </summary>
    private async Task<bool> EnsureSelectedLicenseAsync()
    {
        var selectedLicense = _settings.GetString("selectedLicenseKey", "");
        if (string.IsNullOrWhiteSpace(selectedLicense))
        {
            selectedLicense = await SelectFirstAvailableLicenseAsync();
        }
        if (string.IsNullOrWhiteSpace(selectedLicense)) return false;
        // The cache state is captured before the request, so both fallbacks judge the cache as it
        // stood at entry.
        var hadFreshValidLicense = IsFreshCachedLicenseValid();
        JsonObject check;
        try
        {
            check = await _api.LicenseCheckAsync(selectedLicense);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException from the first check is caught. The activation and the
            // re-check are not wrapped, so their failures propagate to the caller.
            return hadFreshValidLicense;
        }
        if (IxroVexApiClient.IsValidResponse(check)) return true;
            if (IsDeviceNotRegistered(check))
            {
                var activate = await _api.LicenseActivateAsync(selectedLicense, null);
                // Activation counts as successful when "success" is JSON true or the response
                // passes IsValidResponse. Only then is the key checked again, and that second
                // result is final.
                if (activate["success"]?.GetValue<bool>() == true || IxroVexApiClient.IsValidResponse(activate))
                {
                    check = await _api.LicenseCheckAsync(selectedLicense);
                    return IxroVexApiClient.IsValidResponse(check);
                }
            }
            // statusCode defaults to 0, so responses without it fail here. 4xx rejections always
            // return false, whatever the cache says.
            return GetLongProperty(check, "statusCode", 0) >= 500 && hadFreshValidLicense;
    }
}
