/*
 * Starts and stops camera recording to an mp4 file, and tears down the camera objects. The start
 * flow lets only one start run at a time. It checks the licence and the per-source settings,
 * brings the camera up if needed, creates a uniquely named file under a "videos" subfolder and
 * begins a low-lag recording. The stop flow stops and finishes that recording, checks the file is
 * not empty, renames it, makes a thumbnail and stores a RecordedVideo with the scanned codes. Both
 * flows share _isRecording, _isStoppingRecording, _recording, _recordingFile and
 * _pendingScanThumbnail, and how far the stop got decides which state is reset afterwards.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraleDex.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.System;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Callback signatures shaped like the native window-enumeration, window-procedure and
    /// low-level keyboard hook callbacks.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    private delegate nint WndProcDelegate(nint hWnd, uint message, nint wParam, nint lParam);
    private delegate nint LowLevelKeyboardProcDelegate(int code, nint wParam, nint lParam);

    /// <summary>
    /// Fields follow the Win32 KBDLLHOOKSTRUCT order (vkCode, scanCode, flags, time, dwExtraInfo),
    /// so their order and types must stay as they are for marshaling.
    /// </summary>
    private struct KbdLlHookStruct
    {
        public int VirtualKeyCode;
        public int ScanCode;
        public int Flags;
        public int Time;
        public nint ExtraInfo;
    }

    private enum LicenseExpiryLevel
    {
        None,
        Warning,
        Critical,
    }

    /// <summary>
    /// Tells the start flow what triggered it: Button and Hotkey are each gated by a setting, and
    /// only AutoScan arms the scan gate and keeps the pending scan thumbnail.
    /// </summary>
    private enum RecordingStartSource
    {
        Button,
        Hotkey,
        AutoScan,
    }

    private async Task StartCameraRecordingFlowAsync(RecordingStartSource source)
    {
        // The flag goes from 0 to 1 here and back to 0 in finally, so a second trigger that
        // arrives while the first is still awaiting returns at once.
        if (Interlocked.CompareExchange(ref _recordingStartPending, 1, 0) != 0)
            return;

        try
        {
            if (!await ValidateLicenseForRecordingAsync())
            {
                ResetFailedAutoScanStart(source);
                return;
            }

            // A missing setting key counts as enabled, because GetBool is called with a default of
            // true.
            if (source == RecordingStartSource.Button && !_settings.GetBool("startByButton", true))
            {
                SetCameraStatus("Chức năng bắt đầu bằng nút đang bị tắt trong Cài đặt.", false);
                return;
            }

            if (source == RecordingStartSource.Hotkey && !_settings.GetBool("startByHotkey", true))
            {
                SetCameraStatus("Chức năng bắt đầu bằng phím tắt đang bị tắt trong Cài đặt.", false);
                return;
            }

            if (!_cameraReady || _mediaCapture is null)
                await EnsureCameraStartedAsync();

            // This re-check comes after the camera start attempt, because that attempt may fail;
            // it also refuses while a recording is active or still stopping.
            if (!_cameraReady || _mediaCapture is null || _isRecording || _isStoppingRecording)
            {
                ResetFailedAutoScanStart(source);
                return;
            }

            // Manual starts drop any thumbnail left by a scan, so the stop flow builds its
            // thumbnail from the video file instead.
            if (source != RecordingStartSource.AutoScan)
                _pendingScanThumbnail = null;

            Directory.CreateDirectory(Path.Combine(_settings.VideoPath, "videos"));
            // The folder is created first so that GetFolderFromPathAsync can find it.
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.Combine(_settings.VideoPath, "videos"));
            string fileName = $"{BuildRecordingBaseName()}.mp4";
            _recordingFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);
            var (qualityIndex, warning) = ResolveEffectiveVideoQuality();
            if (!string.IsNullOrWhiteSpace(warning))
                ShowToast("Đã điều chỉnh chất lượng", warning, isSuccess: true);

            MediaEncodingProfile profile = CreateRecordingProfile(qualityIndex);
            // _recording is set before StartAsync, so if StartAsync throws, the catch block's
            // cleanup can still reach the prepared recording.
            _recording = await _mediaCapture.PrepareLowLagRecordToStorageFileAsync(profile, _recordingFile);
            await _recording.StartAsync();

            // Recording state and UI change only after StartAsync has succeeded.
            _isRecording = true;
            _recordingStartedAt = DateTimeOffset.Now;
            if (source == RecordingStartSource.AutoScan)
                _scanRecordingGate.Start(_autoScanTriggerCode);
            else
                _scanRecordingGate.Reset();
            _recordingTimer.Start();
            StartRecordButton.IsEnabled = false;
            StopRecordButton.IsEnabled = true;
            RecordingOverlay.Visibility = Visibility.Visible;
            SetCameraStatus($"Đang quay {FormatQualityLabel(qualityIndex)}: {_recordingFile.Path}", true);
            PlaySound("batdauquay.wav", ref _startSoundPlayer);
            _activityStore.Add("recording-start", "Bắt đầu quay video");
        }
        catch (Exception ex)
        {
            // Any failure after the checks, including file creation or preparation, lands here and
            // undoes the partial start.
            await CleanupFailedRecordingStartAsync();
            if (source == RecordingStartSource.AutoScan)
                ResetFailedAutoScanStart(source);
            SetCameraStatus($"Không bắt đầu quay được: {ex.Message}", false);
        }
        finally
        {
            // Runs on every exit, including the early returns, so later triggers are not locked
            // out.
            Interlocked.Exchange(ref _recordingStartPending, 0);
        }
    }

    private async Task PrepareCameraDisposalAsync()
    {
        // The camera is marked not ready first, and the frame handler is detached before the
        // reader stops, so no frame work runs against objects being disposed.
        _cameraReady = false;
        _previewResolutionText = "720P";

        if (_scanFrameReader is not null)
        {
            _scanFrameReader.FrameArrived -= ScanFrameReader_FrameArrived;
            await _scanFrameReader.StopAsync();
            _scanFrameReader.Dispose();
            _scanFrameReader = null;
        }

        _mediaPlayer?.Pause();
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
        CameraPreviewPlayer.SetMediaPlayer(null);
        _previewFrameSource = null;
        _mediaCapture?.Dispose();
        _mediaCapture = null;
    }

    private async Task<bool> StopRecordingAsync()
    {
        // Returns false and changes nothing when there is no active recording or a stop is already
        // under way.
        if (!_isRecording || _isStoppingRecording || _recording is null || _recordingFile is null)
            return false;

        // Setting the deadline ticks to zero cancels a pending QR stop countdown.
        Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0); // cancel any QR countdown
        _isStoppingRecording = true;
        StopRecordButton.IsEnabled = false;
        // Local copies keep this stop working on the same objects; finally then compares file
        // paths to see whether the fields still refer to this recording.
        LowLagMediaRecording recording = _recording;
        StorageFile file = _recordingFile;
        Exception? stopException = null;
        bool recordingStopped = false;
        bool recordingSaved = false;

        try
        {
            try
            {
                // StopAsync and FinishAsync are each tried even if the other fails; either success
                // marks the recording stopped, and stopException keeps the first error.
                await recording.StopAsync();
                recordingStopped = true;
            }
            catch (Exception ex)
            {
                stopException = ex;
            }

            try
            {
                await recording.FinishAsync();
                recordingStopped = true;
            }
            catch (Exception ex)
            {
                stopException ??= ex;
            }

            BasicProperties properties = await file.GetBasicPropertiesAsync();
            // A zero-byte file counts as a failure even when stop succeeded, and it rethrows the
            // stop error if there was one.
            if (!recordingStopped || properties.Size is 0)
                throw stopException ?? new InvalidOperationException("File video không có dữ liệu.");

            // From here the video counts as saved, so later errors report success with a warning
            // instead of deleting the file.
            recordingSaved = true;
            string baseName = BuildRecordingBaseName();

            try
            {
                // The rename uses a fresh base name; if it fails, the file keeps the name it was
                // created with.
                await file.RenameAsync($"{baseName}.mp4", NameCollisionOption.GenerateUniqueName);
            }
            catch
            {
            }

            string thumbnail;
            try
            {
                // Prefers the thumbnail captured at scan time; if saving fails, the record gets an
                // empty thumbnail path.
                thumbnail = _pendingScanThumbnail is null
                    ? await SaveThumbnailAsync(file.DisplayName)
                    : await SaveThumbnailAsync(file.DisplayName, _pendingScanThumbnail);
            }
            catch
            {
                thumbnail = "";
            }
            // Whole seconds with a floor of 1: 0.4 s gives Max(1, 0.4) = 1, and 65.9 s truncates
            // to 65.
            int duration = (int)Math.Max(1, (DateTimeOffset.Now - _recordingStartedAt).TotalSeconds);
            var record = new RecordedVideo
            {
                Name = file.Name,
                Path = file.Path,
                ThumbnailPath = thumbnail,
                CreatedAt = _recordingStartedAt,
                DurationSeconds = duration,
                Codes = _scannedCodes.ToList()
            };
            _videoStore.Add(record);
            _activityStore.Add("recording-stop", $"Đã lưu video {record.Name}");
            PlaySound("ketthuc.wav", ref _stopSoundPlayer);
            RenderRecentVideos();
            HydrateDiskSpace();
            SetCameraStatus($"Đã lưu video: {file.Path}", true);
            return true;
        }
        catch (Exception ex)
        {
            // The video file exists but a later step failed, so the list is reloaded from the
            // store and the call still returns true; finally performs the reset.
            if (recordingSaved)
            {
                try
                {
                    _videoStore.Load();
                    RenderRecentVideos();
                }
                catch
                {
                }

                SetCameraStatus($"Video đã được lưu nhưng chưa cập nhật đầy đủ danh sách: {ex.Message}", false);
                return true;
            }

            // Stopped but empty or unreadable: the file is deleted and the page goes back to idle,
            // since finally resets only saved recordings.
            if (recordingStopped)
            {
                try
                {
                    await file.DeleteAsync();
                }
                catch
                {
                }

                _recording = null;
                _recordingFile = null;
                _isRecording = false;
                _recordingTimer.Stop();
                RecordingOverlay.Visibility = Visibility.Collapsed;
                StartRecordButton.IsEnabled = true;
                StopRecordButton.IsEnabled = false;
                RecordingTimerText.Text = "REC 00:00";
                ClearScannedCodes();
                AttachCameraPreviewPlayer();
                SetCameraStatus($"Không lưu được video: {ex.Message}. Vui lòng quay lại.", false);
                return false;
            }

            // Neither StopAsync nor FinishAsync succeeded, so the recording state is kept and the
            // Stop button is re-enabled to allow a retry.
            SetCameraStatus($"Không hoàn tất video: {ex.Message}. Hãy thử nhấn Kết thúc lại.", false);
            StopRecordButton.IsEnabled = true;
            return false;
        }
        finally
        {
            _isStoppingRecording = false;

            // Resets only when this call saved the file and _recordingFile still points at it, so
            // state belonging to a newer recording is left untouched.
            if (recordingSaved && file.Path == _recordingFile?.Path)
            {
                _recording = null;
                _recordingFile = null;
                _isRecording = false;
                _recordingTimer.Stop();
                RecordingOverlay.Visibility = Visibility.Collapsed;
                StartRecordButton.IsEnabled = true;
                StopRecordButton.IsEnabled = false;
                RecordingTimerText.Text = "REC 00:00";
                ClearScannedCodes();
                AttachCameraPreviewPlayer();
            }
        }
    }
}
