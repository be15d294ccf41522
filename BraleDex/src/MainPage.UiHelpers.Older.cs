/*
 * Keeps the page's controls in step with stored settings and the current state. Badges, slider
 * labels and quality choices are rebuilt from `_settings`, the camera state and the license cap.
 * Combo boxes are filled once from `HotkeyOptions` and then read and selected by the string in
 * each item's `Tag`, with fallbacks when nothing matches. Login errors are shown in a box, with
 * common connection-failure messages swapped for one fixed text. A window-long setter picks the
 * 32-bit or 64-bit call by pointer size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using BraleDex.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Stopping the timer here makes each toast close once instead of the tick firing again on
        /// a toast that is already closed.
        /// </summary>
        private void ToastTimer_Tick(object? sender, object e)
        {
            _toastTimer.Stop();
            ToastNotification.IsOpen = false;
        }

        /// <summary>
        /// Each label is null-checked so a slider event can run before its label exists; for
        /// example, an image slider value of 0.855 shows as "86%".
        /// </summary>
        private void UpdateSliderLabels()
        {
            if (ImageQualityValue != null)
                ImageQualityValue.Text = $"{Math.Round(ImageQualitySlider.Value * 100)}%";
            if (VideoBitrateValue != null)
                VideoBitrateValue.Text = $"{Math.Round(VideoBitrateSlider.Value)} Mbps";
        }

        private void UpdateHotkeyBadges()
        {
            // Settings are reloaded on every call so the badges show what is stored now, not a
            // cached copy.
            _settings.Load();
            if (CanUseRecordingHotkeys())
            {
                // `FormatHotkey` turns the stored value into its option label, and a value with no
                // matching option shows as "Space".
                StartHotkeyBadgeText.Text = FormatHotkey(_settings.GetString("hotkeyStart", " "));
                StartHotkeyBadgeText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 146, 64, 14));
                StartHotkeyBadgeBorder.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255));
                StartHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 253, 215, 170));

                StopHotkeyBadgeText.Text = FormatHotkey(_settings.GetString("hotkeyStop", "Enter"));
                StopHotkeyBadgeText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 153, 27, 27));
                StopHotkeyBadgeBorder.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255));
                StopHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 254, 202, 202));
            }
            else
            {
                // When recording hotkeys can't be used, both badges show "-". The colors are set
                // to the same values as the enabled branch, so only the text changes.
                StartHotkeyBadgeText.Text = "-";
                StartHotkeyBadgeText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 146, 64, 14));
                StartHotkeyBadgeBorder.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255));
                StartHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 253, 215, 170));

                StopHotkeyBadgeText.Text = "-";
                StopHotkeyBadgeText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 153, 27, 27));
                StopHotkeyBadgeBorder.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255));
                StopHotkeyBadgeBorder.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 254, 202, 202));
            }
        }

        private void UpdateVideoQualityOptions()
        {
            // The current choice is read before the items are relabeled; the stored `videoQuality`
            // setting is the fallback when nothing is selected.
            string selectedQuality = GetSelectedTagString(VideoQualitySelect, _settings.GetInt("videoQuality", MaxRecordingQuality).ToString());
            int licenseMax = GetLicenseMaxQuality();
            // Until the camera is ready, its cap is taken as `MaxRecordingQuality`, so only the
            // license limits the choices.
            int cameraMax = _cameraReady ? _cameraMaxQuality : MaxRecordingQuality;

            foreach (var item in VideoQualitySelect.Items.OfType<ComboBoxItem>())
            {
                // Items whose tag is not an integer are skipped and keep their text and enabled
                // state.
                if (!int.TryParse(item.Tag?.ToString(), out int quality))
                    continue;

                var blockedReasons = new List<string>();
                if (quality > cameraMax)
                    blockedReasons.Add("camera không hỗ trợ");
                if (quality > licenseMax)
                    blockedReasons.Add("cần nâng cấp license");

                // For example, a tag of 3 with a camera cap of 2 and a license cap of 4 gets one
                // reason, is disabled, and has that reason appended to its label.
                item.IsEnabled = blockedReasons.Count == 0;
                item.Content = blockedReasons.Count == 0
                    ? FormatQualityLabel(quality)
                    : $"{FormatQualityLabel(quality)} - {string.Join(", ", blockedReasons)}";
            }

            SelectByTag(VideoQualitySelect, selectedQuality);
            // If the restored choice is disabled, the lower of the two caps is selected instead.
            // If no tag equals that number, `SelectByTag` falls back to the first item.
            if (VideoQualitySelect.SelectedItem is ComboBoxItem selectedItem && !selectedItem.IsEnabled)
            {
                int allowedQuality = Math.Min(cameraMax, licenseMax);
                SelectByTag(VideoQualitySelect, allowedQuality.ToString());
            }
        }

        private sealed record HotkeyOption(string Value, string Label);

        private static string FormatHotkey(string hotkey)
        {
            return GetHotkeyOption(hotkey)?.Label ?? "Space";
        }

        private void PopulateHotkeyComboBoxes()
        {
            PopulateHotkeyComboBox(HotkeyStartSelect);
            PopulateHotkeyComboBox(HotkeyStopSelect);
        }

        private static void PopulateHotkeyComboBox(ComboBox comboBox)
        {
            // Returning when items already exist lets this run more than once without adding
            // duplicate options.
            if (comboBox.Items.Count > 0)
                return;

            foreach (var option in HotkeyOptions)
            {
                comboBox.Items.Add(new ComboBoxItem
                {
                    Content = option.Label,
                    Tag = option.Value
                });
            }
        }

        private static void SelectByTag(ComboBox comboBox, string tag)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                // A null tag is compared as an empty string, so it matches only an empty tag.
                if ((item.Tag?.ToString() ?? "") == tag)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            // With no match, the first item is selected, or the selection is cleared when the list
            // is empty.
            comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
        }

        private static string GetSelectedTagString(ComboBox comboBox, string fallback)
        {
            return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
        }

        private static int GetSelectedTagInt(ComboBox comboBox, int fallback)
        {
            string tag = GetSelectedTagString(comboBox, fallback.ToString());
            // A tag that doesn't parse as an integer gives back the fallback, the same as having
            // no selection.
            return int.TryParse(tag, out int value) ? value : fallback;
        }

        private void ShowLoginError(string message)
        {
            LoginErrorText.Text = message;
            LoginErrorBox.Visibility = Visibility.Visible;
        }

        private void HideLoginError()
        {
            // The text is cleared as well, so an old message can't flash when the box is shown
            // again.
            LoginErrorText.Text = "";
            LoginErrorBox.Visibility = Visibility.Collapsed;
        }

        private static string ToFriendlyLoginError(Exception ex)
        {
            // The message is lower-cased so the phrase checks ignore case. Any other message is
            // returned unchanged.
            string message = ex.Message.ToLowerInvariant();
            if (message.Contains("timed out") ||
                message.Contains("connection attempt failed") ||
                message.Contains("failed to respond"))
            {
                return "Không thể kết nối tới máy chủ IxroVex. Vui lòng kiểm tra mạng rồi thử lại.";
            }

            return ex.Message;
        }

        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong)
        {
            // In a 32-bit process, the 32-bit call is used and the new value is narrowed with
            // `ToInt32`.
            if (IntPtr.Size != 8)
            {
                return new IntPtr(SetWindowLong32(hWnd, index, newLong.ToInt32()));
            }

            return SetWindowLongPtr64(hWnd, index, newLong);
        }
    }
}
