namespace Updater;

/// <summary>
/// Counts sign-in and download failures in a row. Several in a row that don't look like a wrong
/// password make the failure soft: the tool itself may have stopped working.
/// </summary>
public sealed class FailureTracker
{
    public const int SoftAfter = 3;
    private readonly object _sync = new();
    private Action? _onChanged;
    private int _failures;

    public bool IsSoft { get { lock (_sync) return _failures >= SoftAfter; } }

    public void Subscribe(Action onChanged) { lock (_sync) _onChanged += onChanged; }

    /// <summary>A success, or a failure caused by a wrong password, ends the run of failures.</summary>
    public void Record(bool success, bool wrongPassword = false)
    {
        bool before, after;
        lock (_sync)
        {
            before = _failures >= SoftAfter;
            _failures = success || wrongPassword ? 0 : _failures + 1;
            after = _failures >= SoftAfter;
        }
        if (before != after) _onChanged?.Invoke();
    }

    public void Clear()
    {
        lock (_sync) _failures = 0;
        _onChanged?.Invoke();
    }
}
