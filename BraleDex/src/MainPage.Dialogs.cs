/*
 * Builds and shows the page's modal dialogs in code: a plain message box, a license picker and an
 * update prompt. Each one creates a ContentDialog tied to the page's XamlRoot, awaits ShowAsync
 * and turns the button pressed into a return value, so callers simply await a string or a bool.
 * The license picker reads the stored selection from _settings to preselect a row. The update
 * prompt reads extra fields from the server's update JSON on top of the values the caller has
 * already pulled out.
 */
using BraleDex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using WinUIColor = Windows.UI.Color;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Shows a message with a single close button and completes when the user dismisses it; the
        /// text wraps at 460 pixels so long messages stay readable inside the dialog.
        /// </summary>
        private async Task ShowInfoDialogAsync(string title, string message)
        {
            // A desktop WinUI ContentDialog needs XamlRoot set before ShowAsync, so every dialog
            // here copies the page's own root.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = title,
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460
                },
                CloseButtonText = "Đóng"
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Returns the chosen license key, or an empty string on close, an empty list, or an item
        /// without a key.
        /// </summary>
        private async Task<string?> ShowLicenseSelectionDialogAsync(
            IReadOnlyList<JsonObject> licenses)
        {
            var listView = new ListView
            {
                SelectionMode = ListViewSelectionMode.Single,
                MaxHeight = 420
            };

            // The stored key preselects its matching item, compared without regard to case.
            var selectedLicenseKey = _settings.GetString(
                "selectedLicenseKey",
                "");

            foreach (var licenseItem in licenses)
            {
                // An entry with no license_key gets an empty Tag, so choosing it gives the same
                // result as closing.
                var licenseKey = GetStringProperty(
                    licenseItem,
                    "license_key",
                    "");

                // Tag carries the key back out of the dialog, while the visible Content comes from
                // CreateLicenseDialogItem and is never read when picking the result. For example,
                // a stored key "abc-1" preselects the row whose license_key is "ABC-1".
                var item = new ListViewItem
                {
                    Tag = licenseKey,
                    IsSelected = string.Equals(
                        licenseKey,
                        selectedLicenseKey,
                        StringComparison.OrdinalIgnoreCase),
                    Content = CreateLicenseDialogItem(licenseItem)
                };

                listView.Items.Add(item);
            }

            // If no item matched the stored key, the first one is selected so the primary button
            // never submits with no selection.
            if (listView.SelectedItem == null
                && listView.Items.Count > 0)
            {
                listView.SelectedIndex = 0;
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Chọn license",
                Content = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Tài khoản của bạn có nhiều license. Chọn license muốn sử dụng trên thiết bị này.",
                            Foreground = new SolidColorBrush(
                                WinUIColor.FromArgb(
                                    255,
                                    100,
                                    116,
                                    139)),
                            TextWrapping = TextWrapping.Wrap
                        },
                        listView
                    }
                },
                PrimaryButtonText = "Sử dụng license",
                CloseButtonText = "Đóng"
            };

            var result = await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
                return "";

            // The selection is read after the dialog has closed, and the result is the Tag string
            // of whichever row was selected when the primary button was pressed.
            if (listView.SelectedItem is ListViewItem { Tag: string key })
            {
                return key;
            }

            return "";
        }

        /// <summary>
        /// Returns true only when the user chose to download.
        /// </summary>
        private async Task<bool> ShowUpdateDialogAsync(
            JsonObject updateInfo,
            string currentVersion,
            string latestVersion,
            string changelog,
            string downloadUrl)
        {
            var fileSize = GetLongProperty(updateInfo, "file_size", 0);
            // "is_forced" is read first, and "isForced" is only passed as its default.
            var isForced = GetBoolProperty(
                updateInfo,
                "is_forced",
                GetBoolProperty(updateInfo, "isForced", false));

            // Rows are added in a fixed order: versions, then size, then the forced notice, then
            // the changelog. Each optional row is skipped when its value is absent.
            var content = new StackPanel
            {
                Spacing = 10,
                MaxWidth = 500
            };

            content.Children.Add(new TextBlock
            {
                Text = "Phiên bản hiện tại: " + currentVersion
                     + "\nPhiên bản mới: " + latestVersion,
                TextWrapping = TextWrapping.Wrap
            });

            // A missing or non-positive size hides the size line.
            if (fileSize > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Dung lượng: " + DiskSpaceService.FormatBytes(fileSize),
                    Foreground = new SolidColorBrush(
                        WinUIColor.FromArgb(255, 71, 85, 105))
                });
            }

            // A forced update only adds a notice, and the dialog can still be closed.
            if (isForced)
            {
                content.Children.Add(new Border
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(
                        WinUIColor.FromArgb(255, 254, 242, 242)),
                    Child = new TextBlock
                    {
                        Text = "Bản cập nhật này được đánh dấu bắt buộc.",
                        Foreground = new SolidColorBrush(
                            WinUIColor.FromArgb(255, 185, 28, 28)),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }

            // A blank or whitespace-only changelog adds nothing, so the dialog then shows only the
            // version lines and any size or forced rows.
            if (!string.IsNullOrWhiteSpace(changelog))
            {
                content.Children.Add(new Border
                {
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(
                        WinUIColor.FromArgb(255, 248, 250, 252)),
                    BorderBrush = new SolidColorBrush(
                        WinUIColor.FromArgb(255, 226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = changelog,
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Có bản cập nhật mới " + latestVersion,
                Content = content,
                PrimaryButtonText = IsHttpUrl(downloadUrl)
                    ? "Tải bản cập nhật"
                    : "",
                CloseButtonText = "Đóng"
            };

            var result = await dialog.ShowAsync();

            return result == ContentDialogResult.Primary;
        }
    }
}
