/*
 * Decides when a scanned trigger code should fire. After Start, the trigger must first be out of
 * view for 900 ms to arm the gate, then be seen twice with no more than 1500 ms between
 * detections. Observe is fed each decoded code with a caller-supplied millisecond clock. It
 * returns true once and then resets, so nothing fires until Start is called again.
 */
namespace BraleDex.Services;

public sealed class ScanRecordingGate
{
    private const long ClearDurationMilliseconds = 900;
    private const long ConfirmationWindowMilliseconds = 1500;
    private const int RequiredDetections = 2;

    private string _triggerCode = "";
    private long? _clearStartedAt;
    private bool _isArmed;
    private int _confirmationCount;
    private long _lastConfirmationAt;

    public void Start(string triggerCode)
    {
        _triggerCode = triggerCode;
        _clearStartedAt = null;
        _isArmed = false;
        _confirmationCount = 0;
    }

    public bool Observe(string code, long nowMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(_triggerCode))
        {
            return false;
        }

        if (!_isArmed)
        {
            // Seeing the trigger before the gate is armed restarts the clear period, so a code
            // left in view cannot fire.
            if (string.Equals(code, _triggerCode, StringComparison.OrdinalIgnoreCase))
            {
                _clearStartedAt = null;
                return false;
            }

            _clearStartedAt ??= nowMilliseconds;
            // Arming takes effect on this observation but still returns false. For example, with
            // the clear period starting at 100, an observation at 1000 arms the gate.
            _isArmed = nowMilliseconds - _clearStartedAt.Value >= ClearDurationMilliseconds;
            return false;
        }

        if (!string.Equals(code, _triggerCode, StringComparison.OrdinalIgnoreCase))
        {
            // Any other code breaks the streak of detections.
            _confirmationCount = 0;
            return false;
        }

        // Detections at 1200 and 1400 are 200 ms apart and fire; detections at 1200 and 2800
        // restart the count at 1.
        if (nowMilliseconds - _lastConfirmationAt > ConfirmationWindowMilliseconds)
        {
            _confirmationCount = 0;
        }

        _lastConfirmationAt = nowMilliseconds;
        _confirmationCount++;
        if (_confirmationCount < RequiredDetections)
        {
            return false;
        }

        Reset();
        return true;
    }

    public void Reset()
    {
        _triggerCode = "";
        _clearStartedAt = null;
        _isArmed = false;
        _confirmationCount = 0;
    }
}
