/*
 * Fills the account page, sidebar and home banner from member and license data cached in settings;
 * nothing here calls the network. HydrateAccountFromCache is the entry point: it loads settings,
 * fills the profile, renders the list of usable licenses and shows or hides the admin device
 * panel. It then sets the selected license's status, badge and sidebar state before refreshing the
 * home banner and video quality options. UpdateHomeLicenseBanner and HomePrimaryLicense_Click each
 * read the cached license again and apply the same validity test, so the banner's button label and
 * its click action stay matched. The static helpers turn loosely named JSON fields into display
 * text, often trying several field names for one value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using BraleDex.Services;
using Windows.ApplicationModel.DataTransfer;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Call after the cached settings change: every value comes from _settings after Load, not
        /// from arguments. On both the license and no-license paths the method ends by refreshing
        /// the home banner and video quality options.
        /// </summary>
        private void HydrateAccountFromCache()
        {
            _settings.Load();
            string email = _settings.GetString("rememberedEmail", "email@example.com");
            SidebarEmailText.Text = email;
            AccountEmailText.Text = email;
            SidebarAvatarText.Text = GetAvatarInitial(email);

            // When member data is present, its email replaces the remembered one in both email
            // labels and the sidebar avatar. The name falls back from name to full_name to a fixed
            // label.
            var member = _settings.Data["cachedMemberData"] as JsonObject;
            if (member != null)
            {
                ProfileName.Text = GetStringProperty(member, "name", GetStringProperty(member, "full_name", "IxroVex User"));
                string cachedEmail = GetStringProperty(member, "email", email);
                SidebarEmailText.Text = cachedEmail;
                AccountEmailText.Text = cachedEmail;
                SidebarAvatarText.Text = GetAvatarInitial(cachedEmail);
                // The account avatar takes its initial from the name when there is one and from
                // the email otherwise, so it can differ from the sidebar avatar.
                AccountAvatarText.Text = GetAvatarInitial(GetStringProperty(member, "name", cachedEmail));
                AccountPhoneText.Text = DisplayValue(FirstNonEmpty(member, "phone", "telephone", "mobile"));
                AccountCompanyText.Text = DisplayValue(FirstNonEmpty(member, "company", "company_name"));
                AccountCreatedText.Text = DisplayDate(FirstNonEmpty(member, "created_at", "registered_at"));
            }
            else
            {
                // Without cached member data, phone, company and created date all show "-" and
                // both avatars use the remembered email.
                AccountAvatarText.Text = GetAvatarInitial(email);
                AccountPhoneText.Text = "-";
                AccountCompanyText.Text = "-";
                AccountCreatedText.Text = "-";
            }

            // selectedLicense is blank when none was chosen; the list below then marks no row as
            // selected.
            string selectedLicense = _settings.GetString("selectedLicenseKey", "");
            var license = _settings.Data["cachedLicenseData"] as JsonObject;
            LicenseKeyText.Text = string.IsNullOrWhiteSpace(selectedLicense)
                ? "Chưa chọn license."
                : "License: " + selectedLicense;
            LicenseKeyText.Text = string.IsNullOrWhiteSpace(selectedLicense) ? "Chưa chọn" : MaskLicenseKey(selectedLicense);
            // The list and the admin panel run before the no-license return, so they update even
            // when no single license is cached. The list reads its own array, cachedLicensesData,
            // not cachedLicenseData.
            RenderAccountLicenseList(selectedLicense);
            HydrateAdminDevicesPanel(member, license);

            // With no cached license, the detail fields are cleared and every license indicator is
            // set to not activated before returning.
            if (license == null)
            {
                LicenseStatusText.Text = "Chưa có dữ liệu license. Nhấn Đổi license hoặc Kích hoạt để kiểm tra.";
                LicenseExpiryText.Text = "";
                LicensePlanText.Text = "Chưa có license";
                LicenseDeviceText.Text = "---";
                LicenseDatesText.Text = "";
                SetAccountLicenseBadge("Chưa kích hoạt", false);
                UpdateSidebarLicense("", "Chưa có license", false);
                UpdateHomeLicenseBanner();
                UpdateVideoQualityOptions();
                return;
            }

            // A license without a status field gets "active" or "invalid" from the same validity
            // test that sets valid on the next line.
            string status = GetStringProperty(license, "status", IxroVexApiClient.IsValidResponse(license) ? "active" : "invalid");
            bool valid = IxroVexApiClient.IsValidResponse(license);
            LicensePlanText.Text = GetLicensePlanName(license);
            LicenseStatusText.Text = IxroVexApiClient.IsValidResponse(license)
                ? $"License hợp lệ ({status})."
                : "License chưa hợp lệ: " + GetStringProperty(license, "message", "Không rõ lý do");
            string expiry = GetLicenseExpiryText(license);
            LicenseExpiryText.Text = string.IsNullOrWhiteSpace(expiry) ? "Thời hạn: không giới hạn hoặc chưa có dữ liệu." : "Thời hạn: " + expiry;
            LicenseStatusText.Text = valid
                ? $"License hợp lệ ({DisplayLicenseStatus(status)})."
                : "License chưa hợp lệ: " + GetStringProperty(license, "message", "Không rõ lý do");
            LicenseExpiryText.Text = string.IsNullOrWhiteSpace(expiry) ? "Không giới hạn" : DisplayDate(expiry);
            LicenseDeviceText.Text = GetLicenseDeviceUsage(license);
            LicenseDatesText.Text = GetLicenseDatesText(license);
            // GetDaysRemaining returns int.MaxValue when neither a day count nor an expiry date
            // can be read, so Math.Max below only guards against negative counts.
            int daysRemaining = GetDaysRemaining(license);
            LicenseExpiryLevel expiryLevel = GetLicenseExpiryLevel(license);
            // A non-None expiry level replaces the status text with a days-left warning. The badge
            // and sidebar still receive valid separately.
            if (expiryLevel != LicenseExpiryLevel.None)
            {
                LicenseStatusText.Text = $"Sắp hết hạn - còn {Math.Max(0, daysRemaining)} ngày.";
            }
            SetAccountLicenseBadge(GetLicenseBadgeText(status, license), valid, expiryLevel);
            UpdateSidebarLicense(selectedLicense, status, valid, expiryLevel);
            UpdateHomeLicenseBanner();
            UpdateVideoQualityOptions();
        }

        /// <summary>
        /// Shows the home banner in one of two forms, based only on the cached license: a renew
        /// form for a valid license that is a trial or near expiry, and a buy form for a missing or
        /// invalid one. A valid, non-trial license with no expiry level hides the banner.
        /// </summary>
        private void UpdateHomeLicenseBanner()
        {
            var license = _settings.Data["cachedLicenseData"] as JsonObject;
            string key = _settings.GetString("selectedLicenseKey", "");

            // This validity test has to match HomePrimaryLicense_Click, which chooses between
            // renew and upgrade with the same check.
            if (license != null && IxroVexApiClient.IsValidResponse(license))
            {
                bool trial = IsTrialLicense(license);
                int daysRemaining = GetDaysRemaining(license);
                LicenseExpiryLevel expiryLevel = GetLicenseExpiryLevel(license);
                if (!trial && expiryLevel == LicenseExpiryLevel.None)
                {
                    HomeLicenseBanner.Visibility = Visibility.Collapsed;
                    return;
                }

                HomeLicenseBanner.Visibility = Visibility.Visible;
                HomePrimaryLicenseButtonText.Text = "Gia hạn Ngay";
                HomeUpgradeLicenseButton.Visibility = Visibility.Visible;
                HomeLicenseBanner.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(245, 236, 253, 245));
                HomeLicenseBanner.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 167, 243, 208));
                HomeLicenseBannerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 5, 150, 105));
                HomeLicenseBannerText.Foreground = HomeLicenseBannerIcon.Foreground;
                // Expiry takes precedence over trial: a trial license close to its end shows the
                // expiry message, not the trial one.
                HomeLicenseBannerText.Text = expiryLevel != LicenseExpiryLevel.None
                    ? $"Sắp hết hạn - còn {Math.Max(0, daysRemaining)} ngày."
                    : trial
                        ? $"Bạn đang dùng License Trial - còn {Math.Max(0, daysRemaining)} ngày."
                        : "License đang hoạt động.";
                return;
            }

            HomeLicenseBanner.Visibility = Visibility.Visible;
            HomePrimaryLicenseButtonText.Text = "Mua License Ngay";
            HomeUpgradeLicenseButton.Visibility = Visibility.Collapsed;
            HomeLicenseBanner.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(245, 254, 242, 242));
            HomeLicenseBanner.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 252, 165, 165));
            HomeLicenseBannerIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 28, 28));
            HomeLicenseBannerText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 27, 27));
            // For an invalid license, the response's message field is shown when present, so the
            // wording can come from the API.
            HomeLicenseBannerText.Text = license == null
                ? "Tài khoản chưa có license hoặc chưa kiểm tra license."
                : GetStringProperty(license, "message", "License hết hạn hoặc thiết bị chưa được kích hoạt.");
        }

        /// <summary>
        /// type must equal "trial" apart from case, while package only needs to contain "trial" or
        /// the Vietnamese phrase. A package such as "Trial 7 days" therefore counts as a trial.
        /// </summary>
        private static bool IsTrialLicense(JsonObject license)
        {
            string type = GetStringProperty(license, "type", "");
            string package = GetStringProperty(license, "package", "");
            return type.Equals("trial", StringComparison.OrdinalIgnoreCase)
                || package.Contains("trial", StringComparison.OrdinalIgnoreCase)
                || package.Contains("dùng thử", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A valid cached license goes to renewal; a missing or invalid one goes to upgrade,
        /// matching the label UpdateHomeLicenseBanner sets.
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
        /// Prefers the days_remaining field and otherwise counts days to the expiry text, rounding
        /// up. For example, an expiry 36 hours away gives 1.5 days and returns 2, while one 12
        /// hours past gives -0.5 and returns 0.
        /// </summary>
        private static int GetDaysRemaining(JsonObject license)
        {
            try
            {
                // A missing field gives null and moves on. A value that can't be read as int
                // throws, and the empty catch sends it to the date fallback as well.
                var node = license["days_remaining"];
                if (node != null)
                {
                    return node.GetValue<int>();
                }
            }
            catch
            {
            }

            // TryParse uses the current culture, so an ambiguous numeric date is read according to
            // the machine's settings.
            if (DateTimeOffset.TryParse(GetLicenseExpiryText(license), out DateTimeOffset expiry))
            {
                return (int)Math.Ceiling((expiry - DateTimeOffset.Now).TotalDays);
            }

            // int.MaxValue marks a license with neither a readable day count nor a readable
            // expiry.
            return int.MaxValue;
        }

        /// <summary>
        /// The badge text gives the expiry warning precedence over validity, while the three
        /// colours depend on valid alone.
        /// </summary>
        private void UpdateSidebarLicense(string licenseKey, string status, bool valid, LicenseExpiryLevel expiryLevel = LicenseExpiryLevel.None)
        {
            SidebarLicenseText.Text = valid
                ? "License đang sử dụng"
                : "License cần kiểm tra";
            SidebarLicenseBadgeText.Text = expiryLevel != LicenseExpiryLevel.None ? "Sắp hết hạn" : valid ? "Đang hoạt động" : "Chưa kích hoạt";
            SidebarLicenseBadge.Background = new SolidColorBrush(valid
                ? Windows.UI.Color.FromArgb(255, 236, 253, 245)
                : Windows.UI.Color.FromArgb(255, 255, 247, 237));
            SidebarLicenseBadge.BorderBrush = new SolidColorBrush(valid
                ? Windows.UI.Color.FromArgb(255, 167, 243, 208)
                : Windows.UI.Color.FromArgb(255, 253, 186, 116));
            SidebarLicenseBadgeText.Foreground = new SolidColorBrush(valid
                ? Windows.UI.Color.FromArgb(255, 5, 150, 105)
                : Windows.UI.Color.FromArgb(255, 234, 88, 12));
        }

        /// <summary>
        /// Returns the uppercased first non-space character, so "  mail@host" becomes "M". Null,
        /// empty or whitespace input yields "U".
        /// </summary>
        private static string GetAvatarInitial(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "U";
            }

            return value.Trim()[0].ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Admin status comes only from the cached member, so a null member or a non-admin hides
        /// the panel whatever the license says.
        /// </summary>
        private void HydrateAdminDevicesPanel(JsonObject? member, JsonObject? license)
        {
            bool isAdmin = member != null && IsAdminMember(member);
            if (!isAdmin)
            {
                AdminDevicesPanel.Visibility = Visibility.Collapsed;
                return;
            }

            AdminDevicesPanel.Visibility = Visibility.Visible;
            AdminCurrentDeviceText.Text = DeviceInfoProvider.GetDeviceName(null);
            AdminDeviceIdText.Text = DeviceInfoProvider.GetDeviceId();
            // The device limit line reuses GetLicenseDeviceUsage, the same text shown in
            // LicenseDeviceText.
            AdminDeviceLimitText.Text = license == null ? "Chưa có dữ liệu license" : GetLicenseDeviceUsage(license);
        }

        /// <summary>
        /// Any of three boolean flags makes the member an admin. Otherwise the role text
        /// FirstNonEmpty returns from four fields is matched as a substring, so "super_admin" or
        /// "Administrator" also count.
        /// </summary>
        private static bool IsAdminMember(JsonObject member)
        {
            if (GetBoolProperty(member, "is_admin", false) || GetBoolProperty(member, "isAdmin", false) || GetBoolProperty(member, "admin", false))
            {
                return true;
            }

            string role = FirstNonEmpty(member, "role", "user_role", "type", "account_type");
            return role.Contains("admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank badge text falls back to a fixed invalid label, and the colour set is picked from
        /// valid.
        /// </summary>
        private void SetAccountLicenseBadge(string text, bool valid, LicenseExpiryLevel expiryLevel = LicenseExpiryLevel.None)
        {
            LicenseBadgeText.Text = string.IsNullOrWhiteSpace(text) ? "Không hợp lệ" : text;
            Windows.UI.Color background = valid
                ? Windows.UI.Color.FromArgb(255, 236, 253, 245)
                : Windows.UI.Color.FromArgb(255, 254, 242, 242);
            Windows.UI.Color border = valid
                ? Windows.UI.Color.FromArgb(255, 167, 243, 208)
                : Windows.UI.Color.FromArgb(255, 254, 202, 202);
            Windows.UI.Color foreground = valid
                ? Windows.UI.Color.FromArgb(255, 4, 120, 87)
                : Windows.UI.Color.FromArgb(255, 220, 38, 38);
            if ((expiryLevel == LicenseExpiryLevel.Warning || expiryLevel == LicenseExpiryLevel.Critical) && valid)
            {
                background = Windows.UI.Color.FromArgb(255, 236, 253, 245);
                border = Windows.UI.Color.FromArgb(255, 167, 243, 208);
                foreground = Windows.UI.Color.FromArgb(255, 4, 120, 87);
            }

            LicenseBadgeBorder.Background = new SolidColorBrush(background);
            LicenseBadgeBorder.BorderBrush = new SolidColorBrush(border);
            LicenseBadgeText.Foreground = new SolidColorBrush(foreground);
        }

        /// <summary>
        /// Clears the list first, so repeated calls rebuild it rather than append duplicate rows.
        /// </summary>
        private void RenderAccountLicenseList(string selectedLicense)
        {
            LicenseListView.Items.Clear();
            // A missing or non-array cache entry becomes an empty array. Non-object entries are
            // skipped, and LicensePolicy drops licenses that are not usable at the current UTC
            // time, so the count covers usable licenses only.
            var licenses = _settings.Data["cachedLicensesData"] as JsonArray ?? new JsonArray();
            var usableLicenses = licenses.OfType<JsonObject>().Where(IsLicenseCurrentlyUsable).ToList();
            LicenseUsageText.Text = $"{usableLicenses.Count} license";

            // The empty state adds a plain Border, not a ListViewItem, as the only list entry.
            if (usableLicenses.Count == 0)
            {
                LicenseListView.Items.Add(new Border
                {
                    Padding = new Thickness(16),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Child = new TextBlock
                    {
                        Text = "Tài khoản chưa có license nào. Nhấn Nâng cấp hoặc Gia hạn để quản lý trên website.",
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139)),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
                return;
            }

            foreach (var license in usableLicenses)
            {
                // Each row is wrapped in a ListViewItem with no padding and a 10-pixel bottom gap,
                // and its content is stretched to the list's width.
                LicenseListView.Items.Add(new ListViewItem
                {
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = CreateAccountLicenseItem(license, selectedLicense)
                });
            }
        }

        /// <summary>
        /// Builds one license row with an icon, details and a select button in three columns.
        /// Near-expiry styling takes precedence over selected styling for the background and border
        /// colours, but the 2-pixel border still marks the selected row.
        /// </summary>
        private FrameworkElement CreateAccountLicenseItem(JsonObject license, string selectedLicense)
        {
            string licenseKey = GetStringProperty(license, "license_key", "");
            // A blank key is never selected, even when the selected key is also blank.
            bool selected = !string.IsNullOrWhiteSpace(licenseKey) && string.Equals(licenseKey, selectedLicense, StringComparison.OrdinalIgnoreCase);
            string status = GetStringProperty(license, "status", "active");
            string expiry = GetLicenseExpiryText(license);
            int daysRemaining = GetDaysRemaining(license);
            bool nearExpiry = GetLicenseExpiryLevel(license) != LicenseExpiryLevel.None;

            var grid = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(14),
                Background = new SolidColorBrush(nearExpiry
                    ? Windows.UI.Color.FromArgb(255, 236, 253, 245)
                    : selected
                        ? Windows.UI.Color.FromArgb(255, 239, 246, 255)
                        : Windows.UI.Color.FromArgb(255, 248, 250, 252))
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 247, 237))
            };
            iconBorder.Child = new FontIcon
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Glyph = "\uE8D7",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11)),
                FontSize = 18
            };
            grid.Children.Add(iconBorder);

            var details = new StackPanel { Spacing = 4 };
            details.Children.Add(new TextBlock
            {
                Text = GetLicensePlanName(license),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 24, 39))
            });
            details.Children.Add(new TextBlock
            {
                Text = $"{MaskLicenseKey(licenseKey)} • {GetLicenseBadgeText(status, license)} • Hết hạn: {DisplayValue(DisplayDate(expiry))}",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 116, 139)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            // The first non-empty order or invoice field becomes a copy button. The button copies
            // the bare code, not the label with its prefix.
            string orderCode = FirstNonEmpty(license, "order_code", "invoice_code", "invoice_number", "order_id", "tracking_code");
            if (!string.IsNullOrWhiteSpace(orderCode))
            {
                details.Children.Add(CreateCopyTextButton("Mã vận đơn: " + orderCode, orderCode));
            }
            if (nearExpiry)
            {
                details.Children.Add(new TextBlock
                {
                    Text = daysRemaining <= 0 ? "Sắp hết hạn" : $"Sắp hết hạn - còn {daysRemaining} ngày",
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 5, 150, 105)),
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                });
            }
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            // Tag carries the raw key to SelectLicenseButton_Click. The button is disabled for the
            // row already in use and for rows without a key.
            var selectButton = new Button
            {
                Tag = licenseKey,
                MinWidth = 88,
                Height = 36,
                Content = selected ? "Đang dùng" : "Chọn",
                Style = (Style)Resources["SecondaryButtonStyle"],
                IsEnabled = !selected && !string.IsNullOrWhiteSpace(licenseKey)
            };
            // The automation id and name use the masked key, so the full key doesn't appear in
            // them.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(selectButton, "license-select-" + MaskLicenseKey(licenseKey));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(selectButton, "Chọn license " + MaskLicenseKey(licenseKey));
            selectButton.Click += SelectLicenseButton_Click;
            Grid.SetColumn(selectButton, 2);
            grid.Children.Add(selectButton);

            return new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(nearExpiry
                    ? Windows.UI.Color.FromArgb(255, 167, 243, 208)
                    : selected
                    ? Windows.UI.Color.FromArgb(255, 59, 130, 246)
                    : Windows.UI.Color.FromArgb(255, 226, 232, 240)),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Child = grid
            };
        }

        /// <summary>
        /// Builds a borderless, link-style button whose Tag holds the text to copy, separate from
        /// the visible label. Its handler is static and reads everything it needs from the sender.
        /// </summary>
        private static Button CreateCopyTextButton(string label, string value)
        {
            var button = new Button
            {
                Tag = value,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
                BorderThickness = new Thickness(0),
                Content = new TextBlock
                {
                    Text = label,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 37, 99, 235)),
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                }
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, "Sao chép " + label);
            button.Click += CopyTextButton_Click;
            return button;
        }

        private static async void CopyTextButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from anything except a button with a non-blank string Tag.
            if (sender is not Button button || button.Tag is not string value || string.IsNullOrWhiteSpace(value)) return;
            var package = new DataPackage();
            package.SetText(value);
            // The clipboard receives only the plain-text form of the value.
            Clipboard.SetContent(package);
            if (button.Content is TextBlock textBlock && textBlock.Text != "Đã copy")
            {
                // The label shows a confirmation for 900 ms and then gets its previous text back. A
                // click during those 900 ms copies again and leaves the label to the first click.
                string originalText = textBlock.Text;
                textBlock.Text = "Đã copy";
                await Task.Delay(900);
                textBlock.Text = originalText;
            }
        }

        /// <summary>
        /// Null, empty or whitespace becomes "-"; anything else is trimmed.
        /// </summary>
        private static string DisplayValue(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        /// <summary>
        /// Passes the current UTC time to the policy. This method is the filter for the license
        /// list.
        /// </summary>
        private static bool IsLicenseCurrentlyUsable(JsonObject license)
        {
            return LicensePolicy.IsCurrentlyUsable(license, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// The field names are passed to FirstNonEmpty in this order. Its result is the single
        /// expiry string used by GetDaysRemaining, the status lines and the list rows.
        /// </summary>
        private static string GetLicenseExpiryText(JsonObject license)
        {
            return FirstNonEmpty(
                license,
                "expires_at",
                "expired_at",
                "expire_at",
                "expiry_at",
                "end_date",
                "ends_at",
                "valid_until");
        }

        /// <summary>
        /// Blank input gives "-", and text that doesn't parse is returned unchanged. A parsed value
        /// is written as day/month/year in its own offset, not converted to local time.
        /// </summary>
        private static string DisplayDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            if (!DateTimeOffset.TryParse(value, out DateTimeOffset date))
            {
                return value;
            }

            // In this format string "/" is replaced by the culture's date separator, so some
            // cultures print a different character.
            return date.ToString("dd/MM/yyyy");
        }
    }
}
