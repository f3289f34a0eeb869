namespace NODE.Infrastructure.Device;

/// <summary>
/// Turns the detent events of one navigation encoder into step counts. Turns that arrive within
/// AccumulationWindowMs of the first one are summed, so a fast spin moves several steps in one
/// ValueChanged call instead of one call per detent. A turn to the left (or up) counts -1, to the
/// right (or down) +1.
/// </summary>
public class EncoderHandler
{
    private const int AccumulationWindowMs = 60;

    private readonly object _lock = new object();
    private int _pendingSteps;
    private bool _flushScheduled;

    public event EventHandler<int> ValueChanged;

    public void OnEncoderTurned(bool counterClockwise)
    {
        lock (_lock)
        {
            _pendingSteps += counterClockwise ? -1 : 1;
            if (_flushScheduled)
            {
                return;
            }
            _flushScheduled = true;
        }

        _ = FlushAfterWindowAsync();
    }

    private async Task FlushAfterWindowAsync()
    {
        await Task.Delay(AccumulationWindowMs);

        int steps;
        lock (_lock)
        {
            steps = _pendingSteps;
            _pendingSteps = 0;
            _flushScheduled = false;
        }

        // Turns that cancel each other out within the window move nothing.
        if (steps != 0)
        {
            ValueChanged?.Invoke(this, steps);
        }
    }
}
