/*
 * Handles recording hotkeys for the camera page, plus helpers used around starting and stopping a
 * recording. A key press can arrive by four routes: a low-level keyboard hook, replaced window
 * procedures on the main window and its child windows, the page KeyDown event, and a polling
 * timer. All four routes end in TryHandleRecordingHotkey, which shares a 350 ms debounce through
 * _lastHotkeyHandledTicks and uses _isRecording to choose start or stop. Stops triggered by a scan
 * count down against _qrStopCountdownUntilTicks, and setting that deadline to 0 cancels the stop.
 * The rest builds file names from scanned codes, plays sounds, saves thumbnails and refreshes the
 * timer text and the recent-video list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using WinRT.Interop;
using BraleDex.Services;
using ZXing;
using ZXing.Common;
using Windows.UI;
using Windows.System;

namespace BraleDex
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Measures how far a resolution's ratio is from the selected ratio, so smaller means
        /// closer. With 16:9 selected, 1920x1080 gives 0, and 640x480 gives about 1.778 minus
        /// 1.333, which is 0.444. A zero height returns double.MaxValue, so that size can never be
        /// the closest.
        /// </summary>
        private double AspectRatioDistance(uint width, uint height)
        {
            if (height == 0)
            {
                return double.MaxValue;
            }

            return Math.Abs(width / (double)height - GetSelectedAspectRatioValue());
        }

        private double GetSelectedAspectRatioValue()
        {
            // Any other value, including null, falls back to 16:9.
            return _selectedAspectRatio switch
            {
                "4:3" => 4.0 / 3.0,
                "1:1" => 1.0,
                _ => 16.0 / 9.0
            };
        }

        private async void StartRecord_Click(object sender, RoutedEventArgs e)
        {
            await StartRecordingAsync(RecordingStartSource.Button);
        }

        private void ResetFailedAutoScanStart(RecordingStartSource source)
        {
            // Only a start from an auto scan leaves scan state behind. A start from the button or
            // a hotkey has nothing here to undo.
            if (source != RecordingStartSource.AutoScan)
            {
                return;
            }

            // Removes the code that triggered the failed start from the stored set. It also clears
            // the pending trigger and thumbnail and resets the gate for the next scan.
            _scannedCodes.Remove(_autoScanTriggerCode);
            _autoScanTriggerCode = "";
            _pendingScanThumbnail = null;
            _scanRecordingGate.Reset();
            ScannedCodesList.Items.Clear();
            // The other codes stay listed, as they stay stored and counted.
            foreach (var code in _scannedCodes)
            {
                ScannedCodesList.Items.Add(CreateScannedCodeChip(code));
            }
            CodeCountText.Text = $"{_scannedCodes.Count} mã";
        }

        /// <summary>
        /// Takes a fresh cached license first, with no further check. Otherwise it checks the
        /// selected license. An exception is reported with its message and returns false. Both
        /// other outcomes reload the account from cache before returning.
        /// </summary>
        private async Task<bool> ValidateLicenseForRecordingAsync()
        {
            if (IsFreshCachedLicenseValid())
            {
                return true;
            }

            try
            {
                if (await EnsureSelectedLicenseAsync())
                {
                    HydrateAccountFromCache();
                    return true;
                }
            }
            catch (Exception ex)
            {
                SetCameraStatus($"Không kiểm tra được license: {ex.Message}", false);
                return false;
            }

            HydrateAccountFromCache();
            SetCameraStatus("License chưa hợp lệ hoặc thiết bị chưa "
                + "được kích hoạt. Vào Tài khoản để kiểm tra license.", false);
            return false;
        }

        private async void StopRecord_Click(object sender, RoutedEventArgs e)
        {
            await StopRecordingAsync();
        }

        private void RegisterRecordingHotkeys()
        {
        }

        private void RegisterWindowHotkeys()
        {
            // Runs once only: a non-zero _windowHandle means the windows are already hooked.
            // Without a main window there is nothing to hook.
            if (_windowHandle != IntPtr.Zero || App.MainWindowInstance == null)
            {
                return;
            }

            _windowHandle = WindowNative.GetWindowHandle(App.MainWindowInstance);
            if (_windowHandle == IntPtr.Zero)
            {
                return;
            }

            // The delegates are kept in fields while native code holds pointers to them. Otherwise
            // the garbage collector could free them while Windows still calls them.
            _wndProcDelegate = WindowProc;
            _enumChildWindowsProc = HookChildWindow;
            HookWindow(_windowHandle);
            // Child windows are hooked as well, because key messages go to whichever window has
            // focus.
            EnumChildWindows(_windowHandle, _enumChildWindowsProc, IntPtr.Zero);
            UpdateRegisteredCameraHotkeys();
        }

        private void UpdateRegisteredCameraHotkeys()
        {
            UnregisterCameraHotkeys();
        }

        /// <summary>
        /// Only acts when a window handle exists. It clears any registration made under the start
        /// and stop ids.
        /// </summary>
        private void UnregisterCameraHotkeys()
        {
            if (_windowHandle != IntPtr.Zero)
            {
                UnregisterHotKey(_windowHandle, StartHotkeyId);
                UnregisterHotKey(_windowHandle, StopHotkeyId);
            }
        }

        private void RegisterLowLevelKeyboardHook()
        {
            if (_keyboardHookHandle != IntPtr.Zero)
            {
                return;
            }

            _keyboardProcDelegate = LowLevelKeyboardProc;
            // A low-level keyboard hook with thread id 0 sees keys bound for every application.
            // That is why LowLevelKeyboardProc checks that this process is in the foreground.
            _keyboardHookHandle = SetWindowsHookEx(WhKeyboardLl, _keyboardProcDelegate, GetModuleHandle(null), 0);
        }

        private void UnregisterLowLevelKeyboardHook()
        {
            if (_keyboardHookHandle != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_keyboardHookHandle);
                _keyboardHookHandle = IntPtr.Zero;
            }

            _keyboardProcDelegate = null;
        }

        private IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must be passed on untouched, as the hook chain requires.
            if (code >= 0 && _cameraHotkeysEnabled && CanUseRecordingHotkeys())
            {
                var message = wParam.ToInt32();
                if (message == WmKeyDown || message == WmSysKeyDown)
                {
                    // For this hook type, lParam points to a KBDLLHOOKSTRUCT that carries the
                    // virtual-key code.
                    var keyboardInput = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
                    if (TryGetHotkeyOption(keyboardInput.VirtualKeyCode, out var hotkeyOption)
                        && IsConfiguredHotkey(hotkeyOption.VirtualKey)
                        && IsCurrentProcessForeground()
                        && !IsTextInputFocused())
                    {
                        // The hook runs on the thread that installed it, so the focused element can
                        // be read here; the handling is queued to keep the hook quick. Returning 1
                        // swallows the key so other applications do not also receive it.
                        DispatcherQueue.TryEnqueue(() => TryHandleRecordingHotkey(hotkeyOption.VirtualKey));
                        return new IntPtr(1);
                    }
                }
            }

            // Any key not taken here goes on to the next hook, so other applications still receive
            // it.
            return CallNextHookEx(_keyboardHookHandle, code, wParam, lParam);
        }

        /// <summary>
        /// Compares the process that owns the foreground window with this process's id. With no
        /// foreground window, it returns false.
        /// </summary>
        private static bool IsCurrentProcessForeground()
        {
            var foregroundWindow = GetForegroundWindow();
            if (foregroundWindow == IntPtr.Zero)
            {
                return false;
            }

            _ = GetWindowThreadProcessId(foregroundWindow, out var processId);
            return processId == Environment.ProcessId;
        }

        private void UnregisterWindowHotkeys()
        {
            UnregisterCameraHotkeys();

            // Puts back each saved window procedure at index -4, which is GWLP_WNDPROC. It loops
            // over a snapshot because the dictionary is cleared afterwards.
            foreach (var hookedWindow in _hookedWindowProcedures.ToArray())
            {
                SetWindowLongPtr(hookedWindow.Key, -4, hookedWindow.Value);
            }

            _hookedWindowProcedures.Clear();

            // Zeroing the handle lets RegisterWindowHotkeys hook the windows again later.
            _windowHandle = IntPtr.Zero;
            _wndProcDelegate = null;
            _enumChildWindowsProc = null;
        }

        /// <summary>
        /// Returning true keeps EnumChildWindows moving on to the next child.
        /// </summary>
        private bool HookChildWindow(IntPtr hWnd, IntPtr lParam)
        {
            HookWindow(hWnd);
            return true;
        }

        private void HookWindow(IntPtr hWnd)
        {
            // Skips windows that are already hooked. Hooking one twice would save this class's own
            // procedure as the previous one and lose the real procedure.
            if (hWnd == IntPtr.Zero || _wndProcDelegate == null || _hookedWindowProcedures.ContainsKey(hWnd))
            {
                return;
            }

            var previousProcedure = SetWindowLongPtr(hWnd, -4, Marshal.GetFunctionPointerForDelegate(_wndProcDelegate));
            // The previous procedure is saved only when it is non-zero. WindowProc returns 0 for
            // any window that has no saved entry.
            if (previousProcedure != IntPtr.Zero)
            {
                _hookedWindowProcedures[hWnd] = previousProcedure;
            }
        }

        private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            // 0x0312 is WM_HOTKEY, and its wParam carries the registered id. The setting is read
            // inside the queued lambda, so it uses the value current when the lambda runs.
            if (message == 0x0312 && wParam.ToInt32() == StartHotkeyId)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    var option = GetHotkeyOption(_settings.GetString("hotkeyStart", " "));
                    if (option is not null)
                    {
                        TryHandleRecordingHotkey(option.VirtualKey);
                    }
                });
                return new IntPtr(1);
            }

            if (message == 0x0312 && wParam.ToInt32() == StopHotkeyId)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    var option = GetHotkeyOption(_settings.GetString("hotkeyStop", "Enter"));
                    if (option is not null)
                    {
                        TryHandleRecordingHotkey(option.VirtualKey);
                    }
                });
                return new IntPtr(1);
            }

            // 0x0100 is WM_KEYDOWN and 0x0104 is WM_SYSKEYDOWN. The message is swallowed only when
            // it actually started or stopped a recording, or fell inside the debounce window.
            if ((message == 0x0100 || message == 0x0104) && TryGetHotkeyOption(wParam.ToInt32(), out var hotkeyOption) && TryHandleRecordingHotkey(hotkeyOption.VirtualKey))
            {
                return new IntPtr(1);
            }

            if (!_hookedWindowProcedures.TryGetValue(hWnd, out var previousProcedure))
            {
                return IntPtr.Zero;
            }

            // All other messages go to the window's original procedure.
            return CallWindowProc(previousProcedure, hWnd, message, wParam, lParam);
        }

        private void MainPage_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (IsConfiguredHotkey(e.Key))
            {
                // Handled is set only from the result, so keys not taken keep routing normally.
                e.Handled = TryHandleRecordingHotkey(e.Key);
            }
        }

        private void HotkeyPollTimer_Tick(object sender, object e)
        {
            // Clearing the held-key set while hotkeys are blocked means a key still held when they
            // unblock fires once on the next tick.
            if (!_cameraHotkeysEnabled || !CanUseRecordingHotkeys() || !IsCurrentProcessForeground() || IsTextInputFocused())
            {
                _pressedHotkeys.Clear();
                return;
            }

            foreach (var option in GetConfiguredHotkeyOptions())
            {
                var isPressed = IsKeyDown(option.VirtualKeyCode);
                // HashSet.Add returns false for a key already held. A key held across many ticks
                // therefore fires only once, until it is released and removed.
                if (isPressed && _pressedHotkeys.Add(option.VirtualKeyCode))
                {
                    TryHandleRecordingHotkey(option.VirtualKey);
                }
                else if (!isPressed)
                {
                    _pressedHotkeys.Remove(option.VirtualKeyCode);
                }
            }
        }

        private bool TryHandleRecordingHotkey(VirtualKey key)
        {
            // Hotkeys act only while the camera page is showing and no text box or password box
            // has focus.
            if (AppShell.Visibility != Visibility.Visible
                || CameraPage.Visibility != Visibility.Visible
                || IsTextInputFocused()
                || !CanUseRecordingHotkeys())
            {
                return false;
            }

            var now = Environment.TickCount64;
            // One press can arrive through several routes. For example, the hook handles it at
            // 1000 ms and the poll sees it at 1100 ms: 100 is under 350, so the second arrival
            // does nothing but still reports handled, which swallows the key.
            if (now - Interlocked.Read(ref _lastHotkeyHandledTicks) < 350)
            {
                return true;
            }

            // If start and stop use the same key, _isRecording decides which action runs. The
            // defaults are Space to start and Enter to stop.
            if (!_isRecording && HotkeyMatches(key, _settings.GetString("hotkeyStart", " ")))
            {
                Interlocked.Exchange(ref _lastHotkeyHandledTicks, now);
                // The call is not awaited, so the hook and message paths return at once.
                _ = StartRecordingAsync(RecordingStartSource.Hotkey);
                return true;
            }

            if (_isRecording && HotkeyMatches(key, _settings.GetString("hotkeyStop", "Enter")))
            {
                Interlocked.Exchange(ref _lastHotkeyHandledTicks, now);
                _ = StopRecordingAsync();
                return true;
            }

            return false;
        }

        private bool IsTextInputFocused()
        {
            return FocusManager.GetFocusedElement(XamlRoot) is TextBox or PasswordBox;
        }

        private static bool HotkeyMatches(VirtualKey pressedKey, string configuredHotkey)
        {
            var option = GetHotkeyOption(configuredHotkey);
            return option is not null && option.VirtualKey == pressedKey;
        }

        private bool IsConfiguredHotkey(VirtualKey key)
        {
            if (!CanUseRecordingHotkeys())
            {
                return false;
            }

            return HotkeyMatches(key, _settings.GetString("hotkeyStart", " "))
                || HotkeyMatches(key, _settings.GetString("hotkeyStop", "Enter"));
        }

        /// <summary>
        /// Yields the start key, then the stop key. The stop key is skipped when it has the same
        /// code as the start key, so the poll handles that key only once per tick.
        /// </summary>
        private IEnumerable<HotkeyOption> GetConfiguredHotkeyOptions()
        {
            if (!CanUseRecordingHotkeys())
            {
                yield break;
            }

            var startHotkey = GetHotkeyOption(_settings.GetString("hotkeyStart", " "));
            var stopHotkey = GetHotkeyOption(_settings.GetString("hotkeyStop", "Enter"));

            if (startHotkey is not null)
            {
                yield return startHotkey;
            }

            if (stopHotkey is not null && stopHotkey.VirtualKeyCode != startHotkey?.VirtualKeyCode)
            {
                yield return stopHotkey;
            }
        }

        private static bool TryGetHotkeyOption(int virtualKeyCode, out HotkeyOption option)
        {
            // HotkeyOption.None stands in for a code that is not in HotkeyOptions, which makes the
            // method return false.
            option = HotkeyOptions.FirstOrDefault(item => item.VirtualKeyCode == virtualKeyCode) ?? HotkeyOption.None;
            return option != HotkeyOption.None;
        }

        private static HotkeyOption GetHotkeyOption(string value)
        {
            // Returns null when no option's Value matches, and callers check for that.
            return HotkeyOptions.FirstOrDefault(item => item.Value == value);
        }

        private bool CanUseRecordingHotkeys()
        {
            // Hotkeys are on unless the setting turns them off.
            return _settings.GetBool("startByHotkey", true);
        }

        private static bool IsKeyDown(int virtualKey)
        {
            // The high bit, 0x8000, of GetAsyncKeyState is set while the key is physically down.
            return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }

        private async Task StopRecordingFromScanAsync(string triggerCode)
        {
            // If the stop fails, the gate restarts with the same code, so recording carries on as
            // if the scan had not happened.
            if (!await StopRecordingAsync())
            {
                _scanRecordingGate.Start(triggerCode);
                return;
            }

            var now = Environment.TickCount64;
            // After a successful stop, the same code cannot auto-start a new recording until the
            // suppression window has passed.
            _suppressAutoStartCode = triggerCode;
            Interlocked.Exchange(ref _suppressAutoStartUntilTicks, now + QrStopRepeatSuppressMilliseconds);
        }

        private async Task CountdownAndStopRecordingAsync(string triggerCode)
        {
            // A deadline of 0, meaning cancelled, gives a negative remainder. The loop is then
            // skipped and the exchange below returns at once.
            var remainingMs = Interlocked.Read(in _qrStopCountdownUntilTicks) - Environment.TickCount64;
            if (remainingMs > 0)
            {
                const int steps = 5;
                // The remaining time is split into five status steps. For example, 2500 ms gives
                // five 500 ms waits showing 5 down to 1.
                var stepDelay = remainingMs / steps;
                for (var i = steps; i > 0; i--)
                {
                    if (!_isRecording || Interlocked.Read(in _qrStopCountdownUntilTicks) == 0)
                    {
                        Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0);
                        return;
                    }
                    SetCameraStatus($"Đã quét lại mã: {triggerCode}. Dừng quay sau {i}...", true);
                    await Task.Delay((int)stepDelay);
                }
            }
            
            // A deadline reset to 0 during the last step cancels the stop as well.
            if (Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0) == 0)
            {
                return;
            }

            if (_isRecording)
            {
                await StopRecordingFromScanAsync(triggerCode);
            }
        }

        private string BuildRecordingBaseName()
        {
            // The file name comes from the first non-blank scanned code. With no usable code, a
            // local timestamp is used instead, for example ixrovex-20240101-093000.
            var code = SanitizeFileName(_scannedCodes.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)));
            if (!string.IsNullOrWhiteSpace(code))
            {
                return code;
            }

            return $"ixrovex-{DateTime.Now:yyyyMMdd-HHmmss}";
        }

        /// <summary>
        /// For example, "  AB/12 34 " is trimmed, the invalid '/' becomes '-', and the space
        /// becomes '-', giving "AB-12-34". Runs of '-' are collapsed and leading or trailing '-'
        /// and '.' are removed. The result is capped at 80 characters and can end up empty, which
        /// sends the caller to its timestamp name.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(value.Trim().Select(ch => invalidChars.Contains(ch) ? '-' : ch).ToArray());
            sanitized = sanitized.Replace(" ", "-");
            while (sanitized.Contains("--", StringComparison.Ordinal))
            {
                sanitized = sanitized.Replace("--", "-");
            }

            sanitized = sanitized.Trim('-', '.');
            return sanitized.Length <= 80 ? sanitized : sanitized[..80];
        }

        /// <summary>
        /// The player is passed by ref so the caller keeps one lazily created player per sound. A
        /// missing file is skipped without a sound, and any playback exception is swallowed.
        /// </summary>
        private void PlaySound(string fileName, ref MediaPlayer? player)
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
                if (!File.Exists(path))
                {
                    return;
                }

                player ??= new MediaPlayer { AutoPlay = false };
                player.Source = MediaSource.CreateFromUri(new Uri(path));
                player.Play();
            }
            catch
            {
            }
        }

        private async Task<string?> SaveThumbnailAsync(string baseName, ScanThumbnailFrame detectedFrame)
        {
            // The frame's pixel bytes are copied into a Bgra8 bitmap of the frame's own size. That
            // bitmap is then passed to the overload that writes the file.
            using var thumbnail = new SoftwareBitmap(
                BitmapPixelFormat.Bgra8,
                detectedFrame.Width,
                detectedFrame.Height,
                BitmapAlphaMode.Premultiplied);
            thumbnail.CopyFromBuffer(detectedFrame.Pixels.AsBuffer());
            return await SaveThumbnailAsync(baseName, thumbnail);
        }

        private void RecordingTimer_Tick(object sender, object e)
        {
            if (!_isRecording)
            {
                return;
            }

            var elapsed = DateTimeOffset.Now - _recordingStartedAt;
            // The backslash escapes the colon in the TimeSpan format. The mm field is the minutes
            // component, so it wraps back to 00 after an hour.
            RecordingTimerText.Text = $"REC {elapsed:mm\\:ss}";
        }

        private void RenderRecentVideos()
        {
            // The store is reloaded before rendering. At most four videos are shown, and a
            // placeholder text appears when there are none.
            _videoStore.Load();

            RecentVideosList.Items.Clear();
            foreach (var video in _videoStore.Videos.Take(4))
            {
                RecentVideosList.Items.Add(CreateRecentVideoItem(video));
            }

            if (RecentVideosList.Items.Count == 0)
            {
                RecentVideosList.Items.Add(new ListViewItem
                {
                    Padding = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = new TextBlock
                    {
                        Text = "Chưa có video nào trong phiên này",
                        Foreground = new SolidColorBrush(Color.FromArgb(255, 107, 114, 128)),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }
    }
}
