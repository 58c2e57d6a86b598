namespace MidaBex.Services;

/// <summary>
/// Whether chaos items may run. Disabling keeps the runtime connected; items that arrive while
/// disabled are rejected and counted until the next enable.
/// </summary>
public sealed class ChaosExecutionGate
{
    private readonly object _lock = new();
    private bool _enabled = true;
    private long _rejectedSinceDisable;

    /// <summary>Raised on enable, disable and each rejection, possibly off the UI thread.</summary>
    public event Action? Changed;

    public bool IsEnabled
    {
        get { lock (_lock) return _enabled; }
    }

    public long RejectedSinceDisable
    {
        get { lock (_lock) return _rejectedSinceDisable; }
    }

    public ChaosExecutionSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new ChaosExecutionSnapshot(_enabled, _rejectedSinceDisable);
        }
    }

    public void Enable()
    {
        lock (_lock)
        {
            _enabled = true;
            _rejectedSinceDisable = 0;
        }

        Changed?.Invoke();
    }

    public void Disable()
    {
        lock (_lock)
        {
            _enabled = false;
            _rejectedSinceDisable = 0;
        }

        Changed?.Invoke();
    }

    /// <summary>True, and counted, when the item must be rejected because chaos is disabled.</summary>
    public bool TryRejectBecauseDisabled()
    {
        lock (_lock)
        {
            if (_enabled)
                return false;
            _rejectedSinceDisable++;
        }

        Changed?.Invoke();
        return true;
    }
}
