/*
 * Stops an active recording and turns it into a saved, listed video. It finalizes the capture,
 * checks that the file has data, and may re-render it with a timestamp. It then renames the file,
 * saves a thumbnail, records the video in the stores and refreshes the UI. The result depends on
 * how far it got: once the file is persisted it returns true even if later bookkeeping fails. If
 * the capture finalized but the file is empty, the file is deleted and the session is reset. If
 * finalizing failed, the session is kept so Stop can be retried.
 */
using BraleDex.Services;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace BraleDex;

public sealed partial class MainPage : Page
{
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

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
        Critical
    }

    private delegate nint LowLevelKeyboardProcDelegate(int code, nint wParam, nint lParam);

    private enum RecordingStartSource
    {
        Button,
        Hotkey,
        AutoScan
    }

    private delegate nint WndProcDelegate(nint hWnd, uint message, nint wParam, nint lParam);

    private async Task<bool> StopRecordingCoreAsync()
    {
        // Returns false with no side effects when nothing is recording, a stop is already running,
        // or the session objects are missing; the _isStoppingRecording flag blocks re-entrant
        // calls.
        if (!_isRecording || _isStoppingRecording || _recording is null || _recordingFile is null)
        {
            return false;
        }

        // Zeroes the QR stop countdown atomically, so any pending countdown stops firing.
        System.Threading.Interlocked.Exchange(ref _qrStopCountdownUntilTicks, 0);
        _isStoppingRecording = true;
        StopRecordButton.IsEnabled = false;

        // Local copies keep this method working on the same objects even after the session fields
        // are reset.
        var recording = _recording;
        var file = _recordingFile;
        Exception? saveException = null;
        var recordingFinalized = false;
        var videoPersisted = false;
        DateTimeOffset finishedAt = DateTimeOffset.Now;
        try
        {
            // StopAsync and FinishAsync are each attempted on their own; if either succeeds, the
            // capture counts as finalized, and only the first exception is kept.
            try
            {
                await recording.StopAsync();
                recordingFinalized = true;
            }
            catch (Exception ex)
            {
                saveException = ex;
            }

            try
            {
                await recording.FinishAsync();
                recordingFinalized = true;
            }
            catch (Exception ex)
            {
                saveException ??= ex;
            }

            var basicProps = await file.GetBasicPropertiesAsync();
            // A zero-byte file counts as a failure even if finalizing reported success; the
            // earlier exception is rethrown when there is one.
            if (!recordingFinalized || basicProps.Size == 0)
            {
                throw saveException ?? new InvalidOperationException("File video không có dữ liệu.");
            }

            // From here on, any exception takes the branch that still returns true.
            videoPersisted = true;
            finishedAt = DateTimeOffset.Now;
            EnterPostRecordingProcessingState();
            SetCameraStatus(_resourceLoader.GetString("CameraStoppedFinalizing"), ok: true, _resourceLoader.GetString("CameraStateProcessing"));
            var timestampRenderError = "";
            if (_settings.GetBool("showVideoTimestamp", false))
            {
                try
                {
                    SetCameraStatus(_resourceLoader.GetString("CameraStoppedTimestampProcessing"), ok: true, _resourceLoader.GetString("CameraStateProcessing"));
                    // Uses the first non-blank scanned code, or an empty string when there is
                    // none.
                    var codeForTimestamp = _scannedCodes.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item)) ?? string.Empty;
                    var watermarkPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Square44x44Logo.png");
                    // ApplyAsync returns a new file that replaces both the local and the field; on
                    // failure the unstamped file is kept and the message goes into the status.
                    file = await VideoTimestampProcessor.ApplyAsync(
                        file,
                        _recordingStartedAt,
                        CreateRecordingProfile(_recordingQuality),
                        codeForTimestamp,
                        watermarkPath);
                    _recordingFile = file;
                }
                catch (Exception timestampEx)
                {
                    timestampRenderError = timestampEx.Message;
                }
            }
            try
            {
                // GenerateUniqueName adds a suffix on a name clash; if the rename fails, the file
                // keeps its current name.
                await file.RenameAsync(BuildRecordingBaseName() + ".mp4", NameCollisionOption.GenerateUniqueName);
            }
            catch
            {
            }

            var thumbPath = "";
            try
            {
                // Prefers the thumbnail from the pending scan and otherwise captures a preview;
                // any failure leaves the path empty.
                thumbPath = _pendingScanThumbnail is not null
                    ? await SaveThumbnailAsync(file.DisplayName, _pendingScanThumbnail)
                    : await TryCapturePreviewImageAsync(file.DisplayName);
            }
            catch
            {
                thumbPath = "";
            }

            // Truncated to whole seconds with a minimum of 1, e.g. 0.4 s gives 1 and 75.9 s gives
            // 75; finishedAt is taken before timestamp rendering, so that time is not counted.
            var duration = (int)Math.Max(1, (finishedAt - _recordingStartedAt).TotalSeconds);
            var recorded = new RecordedVideo
            {
                Name = file.Name,
                Path = file.Path,
                ThumbnailPath = thumbPath,
                CreatedAt = _recordingStartedAt,
                DurationSeconds = duration,
                Codes = _scannedCodes.ToList()
            };
            _videoStore.Add(recorded);
            AddVideoSizeToMetrics(recorded.Path);
            _activityStore.Add("recording-stop", $"Đã lưu video {recorded.Name}");
            PlaySound("ketthuc.wav", ref _stopSoundPlayer);
            RenderRecentVideos();
            HydrateDiskSpace();
            SetCameraStatus(string.IsNullOrWhiteSpace(timestampRenderError)
                ? $"Đã lưu video: {file.Path}"
                : $"Đã lưu video nhưng chưa chèn được ngày giờ: {timestampRenderError}",
                ok: string.IsNullOrWhiteSpace(timestampRenderError), null);
            return true;
        }
        catch (Exception ex)
        {
            // The file exists, so the store is reloaded to resync the list and the stop still
            // counts as successful.
            if (videoPersisted)
            {
                try
                {
                    _videoStore.Load();
                    RefreshVideoMetrics();
                    RenderRecentVideos();
                }
                catch
                {
                }

                SetCameraStatus($"Video đã được lưu nhưng chưa cập nhật đầy đủ danh sách: {ex.Message}", ok: false, null);
                return true;
            }
            // The capture finalized but produced no usable file, so the file is deleted and the
            // session is reset here, because the finally block resets only persisted sessions.
            if (recordingFinalized)
            {
                try
                {
                    await file.DeleteAsync();
                }
                catch
                {
                }

                ResetRecordingSessionState();
                SetCameraStatus($"Không lưu được video: {ex.Message}. Vui lòng quay lại.", ok: false, null);
                return false;
            }

            // Nothing was finalized, so the session stays intact and the button is re-enabled for
            // another attempt.
            SetCameraStatus($"Không hoàn tất video: {ex.Message}. Hãy thử nhấn Kết thúc lại.", ok: false, null);
            StopRecordButton.IsEnabled = true;
            return false;
        }
        finally
        {
            _isStoppingRecording = false;
            if (videoPersisted)
            {
                ResetRecordingSessionState();
            }
        }
    }
}
