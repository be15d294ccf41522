/*
 * Starts and stops recordings from buttons, keyboard hotkeys and QR rescans, and resets state when
 * a start fails or a session ends. Hotkeys reach TryHandleRecordingHotkey by four routes: the
 * page's KeyDown, a window procedure installed on the main window and its children, a global
 * low-level keyboard hook, and a timer that polls key state. Every route passes the same
 * visibility, focus and "startByHotkey" checks and shares one 350 ms debounce held in
 * _lastHotkeyHandledTicks. The hook and window-procedure routes queue their work onto
 * DispatcherQueue instead of acting inside the native callback.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Runtime.InteropServices;
using Windows.System;
using WinRT.Interop;

namespace BraleDex;

public sealed partial class MainPage
{
    private async void StartRecord_Click(object sender, RoutedEventArgs e)
    {
        await StartRecordingAsync(RecordingStartSource.Button);
    }

    /// <summary>
    /// Only an auto-scan start is undone. The code that triggered it is removed, the gate and
    /// pending thumbnail are reset so a later scan can try again, and the chips are rebuilt from
    /// the remaining codes.
    /// </summary>
    private void ResetFailedAutoScanStart(RecordingStartSource source)
    {
        if (source != RecordingStartSource.AutoScan)
        {
            return;
        }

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

    private async Task CleanupFailedRecordingStartAsync()
    {
        // Disposal is awaited first, so the recording objects are released before their references
        // are dropped and Start is enabled again.
        await DisposeRecordingAsync();

        _recording = null;
        _recordingFile = null;
        _isRecording = false;
        RecordingOverlay.Visibility = Visibility.Collapsed;
        StartRecordButton.IsEnabled = true;
        StopRecordButton.IsEnabled = false;
    }

    /// <summary>
    /// A fresh cached license skips the check; otherwise EnsureSelectedLicenseAsync decides. Both
    /// normal outcomes reload the account from the cache, while an exception only reports its
    /// message and returns false.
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
            SetCameraStatus("Không kiểm tra được license: " + ex.Message, false);
            return false;
        }

        HydrateAccountFromCache();
        SetCameraStatus("License chưa hợp lệ hoặc thiết bị chưa được kích hoạt. Vào Tài khoản để kiểm tra license.", false);
        return false;
    }

    private async void StopRecord_Click(object sender, RoutedEventArgs e)
    {
        await StopRecordingCoreAsync();
    }

    private void RegisterRecordingHotkeys()
    {
    }

    private void RegisterWindowHotkeys()
    {
        // Runs once: a stored handle means the window is already hooked, and with no main window
        // there is nothing to hook.
        if (_windowHandle != IntPtr.Zero || App.MainWindowInstance is null)
        {
            return;
        }

        _windowHandle = WindowNative.GetWindowHandle(App.MainWindowInstance);
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        // The delegates are kept in fields because native code holds pointers to them, and a
        // collected delegate would leave those pointers aimed at freed code.
        _wndProcDelegate = WindowProc;
        _enumChildWindowsProc = HookChildWindow;
        HookWindow(_windowHandle);
        // Each existing child window gets the same procedure, since key messages can go to a
        // child. The callback returns true so enumeration continues.
        EnumChildWindows(_windowHandle, _enumChildWindowsProc, IntPtr.Zero);
        UpdateRegisteredCameraHotkeys();
    }

    private void UpdateRegisteredCameraHotkeys()
    {
        UnregisterCameraHotkeys();
    }

    private void UnregisterCameraHotkeys()
    {
        if (_windowHandle == IntPtr.Zero)
        {
            return;
        }

        UnregisterHotKey(_windowHandle, StartHotkeyId);
        UnregisterHotKey(_windowHandle, StopHotkeyId);
    }

    private void RegisterLowLevelKeyboardHook()
    {
        if (_keyboardHookHandle != IntPtr.Zero)
        {
            return;
        }

        _keyboardProcDelegate = LowLevelKeyboardProc;
        // A module handle with thread id 0 installs a global hook that sees key presses for every
        // application, which is why the callback also checks that this process is in the
        // foreground.
        _keyboardHookHandle = SetWindowsHookEx(WhKeyboardLl, _keyboardProcDelegate, GetModuleHandle(null), 0);
    }

    private void UnregisterLowLevelKeyboardHook()
    {
        if (_keyboardHookHandle != IntPtr.Zero)
        {
            // The handle is zeroed after unhooking so RegisterLowLevelKeyboardHook can install the
            // hook again.
            UnhookWindowsHookEx(_keyboardHookHandle);
            _keyboardHookHandle = IntPtr.Zero;
        }

        _keyboardProcDelegate = null;
    }

    private nint LowLevelKeyboardProc(int code, nint wParam, nint lParam)
    {
        // A negative code must go straight to CallNextHookEx. Only key-down messages are examined,
        // so key releases always pass through.
        if (code >= 0 &&
            _cameraHotkeysEnabled &&
            CanUseRecordingHotkeys() &&
            (wParam.ToInt32() == WmKeyDown || wParam.ToInt32() == WmSysKeyDown))
        {
            var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            if (TryGetHotkeyOption(data.VirtualKeyCode, out var option) &&
                IsConfiguredHotkey(option.VirtualKey) &&
                IsCurrentProcessForeground() &&
                !IsTextInputFocused())
            {
                DispatcherQueue.TryEnqueue(() => TryHandleRecordingHotkey(option.VirtualKey));
                // Returning non-zero swallows the key so no other window receives it; the action
                // itself runs later on the UI thread.
                return new IntPtr(1);
            }
        }

        return CallNextHookEx(_keyboardHookHandle, code, wParam, lParam);
    }

    private static bool IsCurrentProcessForeground()
    {
        var foregroundWindow = GetForegroundWindow();
        if (foregroundWindow == IntPtr.Zero)
        {
            return false;
        }

        // The foreground window's owning process id is compared with this process's id; no
        // foreground window counts as not foreground.
        GetWindowThreadProcessId(foregroundWindow, out var foregroundProcessId);
        return foregroundProcessId == Environment.ProcessId;
    }

    private void UnregisterWindowHotkeys()
    {
        UnregisterCameraHotkeys();
        // Iterating over a snapshot restores each window's saved procedure. The map, handle and
        // delegates are then cleared so RegisterWindowHotkeys can run again.
        foreach (var item in _hookedWindowProcedures.ToArray())
        {
            SetWindowLongPtr(item.Key, GwlpWndProc, item.Value);
        }

        _hookedWindowProcedures.Clear();
        _windowHandle = IntPtr.Zero;
        _wndProcDelegate = null;
        _enumChildWindowsProc = null;
    }

    private bool HookChildWindow(IntPtr hWnd, IntPtr lParam)
    {
        HookWindow(hWnd);
        return true;
    }

    private void HookWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || _wndProcDelegate is null || _hookedWindowProcedures.ContainsKey(hWnd))
        {
            return;
        }

        // SetWindowLongPtr returns the previous procedure, which is stored only when it is
        // non-zero, so a window without one never enters the map.
        var previousProcedure = SetWindowLongPtr(hWnd, GwlpWndProc, Marshal.GetFunctionPointerForDelegate(_wndProcDelegate));
        if (previousProcedure != IntPtr.Zero)
        {
            _hookedWindowProcedures[hWnd] = previousProcedure;
        }
    }

    private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // For WM_HOTKEY, wParam holds the registered id, which selects the start or stop setting;
        // that setting's key then goes through the same handler as a key press.
        if (message == WmHotKey)
        {
            var hotkeyId = wParam.ToInt32();
            if (hotkeyId == StartHotkeyId)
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

            if (hotkeyId == StopHotkeyId)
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
        }

        // For key-down messages, wParam is the virtual key code, and a handled hotkey is consumed
        // rather than passed to the saved procedure.
        if ((message == WmKeyDown || message == WmSysKeyDown) &&
            TryGetHotkeyOption(wParam.ToInt32(), out var pressedOption) &&
            TryHandleRecordingHotkey(pressedOption.VirtualKey))
        {
            return new IntPtr(1);
        }

        // A window that is not in the map gets 0 back; a mapped window chains to its saved
        // procedure.
        if (!_hookedWindowProcedures.TryGetValue(hWnd, out var previousProcedure))
        {
            return IntPtr.Zero;
        }

        return CallWindowProc(previousProcedure, hWnd, message, wParam, lParam);
    }

    private void MainPage_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only configured keys are considered. Handled becomes true when the press started or
        // stopped a recording or fell inside the debounce window.
        if (!IsConfiguredHotkey(e.Key))
        {
            return;
        }

        e.Handled = TryHandleRecordingHotkey(e.Key);
    }

    private void HotkeyPollTimer_Tick(object? sender, object e)
    {
        // While hotkeys cannot fire, the pressed set is emptied, so a key still held when they
        // become usable again counts as a new press.
        if (!_cameraHotkeysEnabled || !CanUseRecordingHotkeys() || !IsCurrentProcessForeground() || IsTextInputFocused())
        {
            _pressedHotkeys.Clear();
            return;
        }

        foreach (var option in GetConfiguredHotkeyOptions())
        {
            var isDown = IsKeyDown(option.VirtualKeyCode);
            // Add returns true only on the first tick a key is seen down, giving one action per
            // press however long it is held. A key is dropped from the set once it is released.
            if (isDown && _pressedHotkeys.Add(option.VirtualKeyCode))
            {
                TryHandleRecordingHotkey(option.VirtualKey);
            }
            else if (!isDown)
            {
                _pressedHotkeys.Remove(option.VirtualKeyCode);
            }
        }
    }

    private bool TryHandleRecordingHotkey(VirtualKey key)
    {
        // All hotkey routes meet here, so the app shell and camera page must be visible, this
        // process must be in the foreground, no text box may have focus and hotkeys must be
        // enabled.
        if (AppShell.Visibility != Visibility.Visible ||
            CameraPage.Visibility != Visibility.Visible ||
            !IsCurrentProcessForeground() ||
            IsTextInputFocused() ||
            !CanUseRecordingHotkeys())
        {
            return false;
        }

        var now = Environment.TickCount64;
        // A press within 350 ms of the last handled one reports handled without acting, so a press
        // that arrives by more than one route acts only once.
        if (now - Interlocked.Read(ref _lastHotkeyHandledTicks) < 350)
        {
            return true;
        }

        // Start matches only while idle and Stop only while recording, so both can share one key.
        // The timestamp is set before the async call, which is not awaited.
        if (!_isRecording && HotkeyMatches(key, _settings.GetString("hotkeyStart", " ")))
        {
            Interlocked.Exchange(ref _lastHotkeyHandledTicks, now);
            _ = StartRecordingAsync(RecordingStartSource.Hotkey);
            return true;
        }

        if (_isRecording && HotkeyMatches(key, _settings.GetString("hotkeyStop", "Enter")))
        {
            Interlocked.Exchange(ref _lastHotkeyHandledTicks, now);
            _ = StopRecordingCoreAsync();
            return true;
        }

        return false;
    }

    private bool IsTextInputFocused()
    {
        var focusedElement = FocusManager.GetFocusedElement(XamlRoot);
        return focusedElement is TextBox or PasswordBox;
    }

    private static bool HotkeyMatches(VirtualKey pressedKey, string configuredHotkey)
    {
        // A setting value with no entry in HotkeyOptions never matches any key.
        var option = GetHotkeyOption(configuredHotkey);
        return option is not null && option.VirtualKey == pressedKey;
    }

    private bool IsConfiguredHotkey(VirtualKey key)
    {
        if (!CanUseRecordingHotkeys())
        {
            return false;
        }

        return HotkeyMatches(key, _settings.GetString("hotkeyStart", " ")) ||
               HotkeyMatches(key, _settings.GetString("hotkeyStop", "Enter"));
    }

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

        // Stop is skipped when it uses the same virtual key as Start, so the poll timer never
        // checks one key twice in a tick.
        if (stopHotkey is not null && stopHotkey.VirtualKeyCode != startHotkey?.VirtualKeyCode)
        {
            yield return stopHotkey;
        }
    }

    private static bool TryGetHotkeyOption(int virtualKeyCode, out HotkeyOption option)
    {
        // An unknown code gives HotkeyOption.None, and success is reported only for a real entry.
        option = HotkeyOptions.FirstOrDefault(item => item.VirtualKeyCode == virtualKeyCode) ?? HotkeyOption.None;
        return option != HotkeyOption.None;
    }

    private static HotkeyOption? GetHotkeyOption(string value)
    {
        return HotkeyOptions.FirstOrDefault(item => item.Value == value);
    }

    private bool CanUseRecordingHotkeys()
    {
        return _settings.GetBool("startByHotkey", true);
    }

    private static bool IsKeyDown(int virtualKey)
    {
        // The high bit of GetAsyncKeyState is set while the key is down.
        return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
    }

    private async Task StopRecordingFromScanAsync(string triggerCode)
    {
        // If the stop fails, the gate is started again with the trigger code. On success, the code
        // and a deadline of now plus QrStopRepeatSuppressMilliseconds go into the suppression
        // fields.
        var stopped = await StopRecordingCoreAsync();
        if (!stopped)
        {
            _scanRecordingGate.Start(triggerCode);
            return;
        }

        var now = Environment.TickCount64;
        _suppressAutoStartCode = triggerCode;
        Interlocked.Exchange(ref _suppressAutoStartUntilTicks, now + QrStopRepeatSuppressMilliseconds);
    }

    private async Task CountdownAndStopRecordingAsync(string triggerCode)
    {
        // The time left to the deadline is split into five steps. For example, 2500 ms left gives
        // 500 ms per step, with the status counting down from 5 to 1. If the deadline has already
        // passed, the loop is skipped and the stop follows at once. Any step ends the countdown
        // and clears the deadline when recording has ended or the deadline is found at 0.
        var deadline = Interlocked.Read(ref _qrStopCountdownUntilTicks);
        var remainingMs = deadline - Environment.TickCount64;
        const int steps = 5;
        if (remainingMs > 0)
        {
            var stepDelay = remainingMs / steps;
            for (var step = steps; step > 0; step--)
            {
                if (!_isRecording || Interlocked.Read(ref _qrStopCountdownUntilTicks) == 0)
                {
                    Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0L);
                    return;
                }

                SetCameraStatus($"Đã quét lại mã: {triggerCode}. Dừng quay sau {step}...", true, _resourceLoader.GetString("CameraStateRecording"));
                await Task.Delay((int)stepDelay);
            }
        }

        // A deadline reset to 0 during the last step cancels the stop as well.
        if (Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0L) == 0)
        {
            return;
        }

        if (_isRecording)
        {
            await StopRecordingFromScanAsync(triggerCode);
        }
    }

    /// <summary>
    /// Unlike ResetRecordingSessionState, this keeps _recording, _recordingFile and the scanned
    /// codes, and it disables both buttons instead of enabling Start.
    /// </summary>
    private void EnterPostRecordingProcessingState()
    {
        _isRecording = false;
        _recordingTimer.Stop();
        RecordingOverlay.Visibility = Visibility.Collapsed;
        RecordingTimerText.Text = "REC 00:00";
        StartRecordButton.IsEnabled = false;
        StopRecordButton.IsEnabled = false;
    }

    private void ResetRecordingSessionState()
    {
        // A full reset after a session drops the references, enables Start, clears the scanned
        // codes and reattaches the preview player.
        _recording = null;
        _recordingFile = null;
        _isRecording = false;
        _recordingTimer.Stop();
        RecordingOverlay.Visibility = Visibility.Collapsed;
        RecordingTimerText.Text = "REC 00:00";
        StartRecordButton.IsEnabled = true;
        StopRecordButton.IsEnabled = false;
        ClearScannedCodes();
        AttachCameraPreviewPlayer();
    }

    private string BuildRecordingBaseName()
    {
        // The first non-blank scanned code names the file. With no usable code, a timestamp name
        // such as ixrovex-20240101-093000 is used instead.
        var firstCode = _scannedCodes.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
        var safeCode = SanitizeFileName(firstCode ?? "");
        return string.IsNullOrWhiteSpace(safeCode)
            ? $"ixrovex-{DateTime.Now:yyyyMMdd-HHmmss}"
            : safeCode;
    }

    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        // Example: " AB/12  34 " is trimmed to "AB/12  34". The '/' and both spaces become '-',
        // giving "AB-12--34", and the double dash then collapses to "AB-12-34". Leading and
        // trailing dashes and dots are stripped, and the result is cut to 80 characters.
        var sanitized = new string(value.Trim()
            .Select(ch => invalidChars.Contains(ch) ? '-' : ch)
            .ToArray());

        sanitized = sanitized.Replace(" ", "-");
        while (sanitized.Contains("--", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("--", "-");
        }

        sanitized = sanitized.Trim('-', '.');
        return sanitized.Length <= 80 ? sanitized : sanitized[..80];
    }

    private void PlaySound(string fileName, ref Windows.Media.Playback.MediaPlayer? player)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
            if (!File.Exists(path))
            {
                return;
            }

            // The player is created on first use and written back through ref, so each caller's
            // field reuses one player. A missing file does nothing, and any failure is ignored.
            player ??= new Windows.Media.Playback.MediaPlayer
            {
                AutoPlay = false
            };
            player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path));
            player.Play();
        }
        catch
        {
        }
    }
}
