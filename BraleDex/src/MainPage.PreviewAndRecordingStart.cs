/*
 * Opens a chosen camera, picks a color stream and a preview format, feeds BGRA frames to a
 * scanner, and starts MP4 recording through the same capture object. StartCameraPreviewAsync first
 * calls StopPreviewAsync, which releases the frame reader, media player and MediaCapture, so each
 * start builds these fields anew. StartRecordingAsync relies on the shared _mediaCapture and
 * _cameraReady, calls StartCameraAsync when the camera is not ready, and uses an interlocked flag
 * so only one start runs at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;
#pragma warning disable CA1416

namespace BraleDex;

public sealed partial class MainPage : Page
{
    private async Task StartCameraPreviewAsync(string groupId)
    {
        // Releases the reader, player and capture from any earlier start before the fields are
        // overwritten with new objects.
        await StopPreviewAsync();

        // Groups are listed again here, so a camera that has disappeared since it was chosen
        // throws instead of being initialized.
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        var group = groups.FirstOrDefault(candidate => candidate.Id == groupId)
            ?? throw new InvalidOperationException("Camera đã chọn không còn khả dụng.");

        _mediaCapture = new MediaCapture();
        // Exclusive control is what allows SetFormatAsync below to change the stream format; CPU
        // memory gives the frame reader frames in system memory.
        var settings = new MediaCaptureInitializationSettings
        {
            SourceGroup = group,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu
        };
        await _mediaCapture.InitializeAsync(settings);

        // Preference order is a color preview stream, then a color record stream, then any color
        // stream.
        var frameSource = _mediaCapture.FrameSources.Values.FirstOrDefault(source =>
                source.Info.SourceKind == MediaFrameSourceKind.Color && source.Info.MediaStreamType == MediaStreamType.VideoPreview)
            ?? _mediaCapture.FrameSources.Values.FirstOrDefault(source =>
                source.Info.SourceKind == MediaFrameSourceKind.Color && source.Info.MediaStreamType == MediaStreamType.VideoRecord)
            ?? _mediaCapture.FrameSources.Values.FirstOrDefault(source =>
                source.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? throw new InvalidOperationException("Camera không có nguồn hình màu.");
        _previewFrameSource = frameSource;

        // Distance from 30 fps; a zero denominator returns MaxValue so that format sorts last.
        // Example: 30000/1001 gives about 0.03, which beats 60/1 at 30.
        static double FrameRateDistance(MediaFrameFormat format)
        {
            var rate = format.FrameRate;
            return rate.Denominator == 0 ? double.MaxValue : Math.Abs((double)rate.Numerator / rate.Denominator - 30.0);
        }

        // Formats of at most 921,600 pixels are ranked by nearness to 30 fps, ties going to the
        // larger area; 1280x720 is exactly 921,600 and passes, 1920x1080 does not. If no format is
        // small enough, the same ranking runs over all formats.
        var previewFormat = frameSource.SupportedFormats
                .Where(format => format.VideoFormat.Width * format.VideoFormat.Height <= 921600u)
                .OrderBy(FrameRateDistance)
                .ThenByDescending(format => format.VideoFormat.Width * format.VideoFormat.Height)
                .FirstOrDefault()
            ?? frameSource.SupportedFormats
                .OrderBy(FrameRateDistance)
                .ThenByDescending(format => format.VideoFormat.Width * format.VideoFormat.Height)
                .FirstOrDefault();

        // With no supported formats the source keeps its current format and the label stays at the
        // "720P" set by StopPreviewAsync.
        if (previewFormat != null)
        {
            await frameSource.SetFormatAsync(previewFormat);
            var width = (int)previewFormat.VideoFormat.Width;
            var height = (int)previewFormat.VideoFormat.Height;
            _previewResolutionText = FormatQualityLabel(ResolutionToQuality(width, height));
        }

        UpdateCameraQualityLimits(_mediaCapture.FrameSources.Values);
        UpdateVideoQualityOptions();

        // A failed reader start does not stop the preview; it only appends a warning to the status
        // text.
        _scanFrameReader = await _mediaCapture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
        _scanFrameReader.FrameArrived += ScanFrameReader_FrameArrived;
        var startStatus = await _scanFrameReader.StartAsync();
        var scannerWarning = startStatus != MediaFrameReaderStartStatus.Success
            ? $" · Scanner không khởi động được ({startStatus})"
            : "";

        AttachCameraPreviewPlayer();
        // Set only after every step above succeeded, so an exception leaves the camera marked not
        // ready.
        _cameraReady = true;
        var statusText = $"Camera sáng {_previewResolutionText} (hỗ trợ tối đa {_cameraMaxResolutionText}){scannerWarning}";
        SetCameraStatus(statusText, true, null);
    }

    private async Task StartRecordingAsync(RecordingStartSource source)
    {
        // Starts that do not come from the button are ignored unless this process is in the
        // foreground.
        if (source != RecordingStartSource.Button && !IsCurrentProcessForeground())
        {
            return;
        }

        // Atomically moves the flag from 0 to 1; a call made while another start is pending
        // returns at once, and the outer finally clears the flag on every path, early returns
        // included.
        if (Interlocked.CompareExchange(ref _recordingStartPending, 1, 0) != 0)
        {
            return;
        }

        try
        {
            try
            {
                if (!await ValidateLicenseForRecordingAsync())
                {
                    ResetFailedAutoScanStart(source);
                    return;
                }

                if (source == RecordingStartSource.Button && !_settings.GetBool("startByButton", true))
                {
                    SetCameraStatus("Chức năng bắt đầu bằng nút đang bị tắt trong Cài đặt.", false, null);
                    return;
                }

                if (source == RecordingStartSource.Hotkey && !_settings.GetBool("startByHotkey", true))
                {
                    SetCameraStatus("Chức năng bắt đầu bằng phím tắt đang bị tắt trong Cài đặt.", false, null);
                    return;
                }

                if (!_cameraReady || _mediaCapture == null)
                {
                    await StartCameraAsync();
                }

                // Checked again because StartCameraAsync can return without a ready camera, and a
                // recording that is running or stopping must not be replaced.
                if (!_cameraReady || _mediaCapture == null || _isRecording || _isStoppingRecording)
                {
                    ResetFailedAutoScanStart(source);
                    return;
                }

                // Only an auto-scan start keeps the thumbnail captured by the scan.
                if (source != RecordingStartSource.AutoScan)
                {
                    _pendingScanThumbnail = null;
                }

                var folder = await GetVideoSubfolderAsync("videos");
                var fileName = BuildRecordingBaseName() + ".mp4";
                // GenerateUniqueName keeps an existing file with the same base name from being
                // overwritten.
                _recordingFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);

                var (quality, adjustmentMessage) = ResolveEffectiveVideoQuality();
                if (!string.IsNullOrWhiteSpace(adjustmentMessage))
                {
                    ShowToast("Đã điều chỉnh chất lượng", adjustmentMessage, true);
                }

                var profile = CreateRecordingProfile(quality);
                _recordingQuality = quality;
                _recording = await _mediaCapture.PrepareLowLagRecordToStorageFileAsync(profile, _recordingFile);
                await _recording.StartAsync();

                // These flags are set only after StartAsync returns, so a failure above leaves
                // _isRecording false and goes to the cleanup in the catch.
                _isRecording = true;
                _recordingStartedAt = DateTimeOffset.Now;
                // An auto-scan start hands its trigger code to the gate; other starts reset it.
                if (source == RecordingStartSource.AutoScan)
                {
                    _scanRecordingGate.Start(_autoScanTriggerCode);
                }
                else
                {
                    _scanRecordingGate.Reset();
                }

                _recordingTimer.Start();
                StartRecordButton.IsEnabled = false;
                StopRecordButton.IsEnabled = true;
                RecordingOverlay.Visibility = Visibility.Visible;
                SetCameraStatus("Đang quay " + FormatQualityLabel(quality) + ": " + _recordingFile.Path, true, _resourceLoader.GetString("CameraStateRecording"));
                PlaySound("batdauquay.wav", ref _startSoundPlayer);
                _activityStore.Add("recording-start", "Bắt đầu quay video");
            }
            catch (Exception ex)
            {
                await CleanupFailedRecordingStartAsync();
                if (source == RecordingStartSource.AutoScan)
                {
                    ResetFailedAutoScanStart(source);
                }

                SetCameraStatus("Không bắt đầu quay được: " + ex.Message, false, null);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _recordingStartPending, 0);
        }
    }

    private async Task StopPreviewAsync()
    {
        // Cleared first so callers see the camera as not ready while teardown is in progress.
        _cameraReady = false;
        _previewResolutionText = "720P";

        if (_scanFrameReader != null)
        {
            // The handler is detached before stop and dispose so no further frames reach
            // ScanFrameReader_FrameArrived.
            _scanFrameReader.FrameArrived -= ScanFrameReader_FrameArrived;
            await _scanFrameReader.StopAsync();
            _scanFrameReader.Dispose();
            _scanFrameReader = null;
        }

        _mediaPlayer?.Pause();
        _mediaPlayer?.Dispose();
        _mediaPlayer = null;
        // The preview element is detached from the player before the capture it plays from is
        // disposed.
        CameraPreviewPlayer.SetMediaPlayer(null);
        _previewFrameSource = null;
        _mediaCapture?.Dispose();
        _mediaCapture = null;
    }
}
