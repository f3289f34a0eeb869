/*
 * Marks numbered slots as ignoring feedback for a fixed time after a send. Starting a window sets
 * a per-slot flag and deadline and arms that slot's one-shot timer, which later clears the flag
 * from a timer thread.
 */
namespace NODE.Infrastructure.DAWCommunication;

public class FeedbackSuppressor
{
    private readonly System.Threading.Timer[] _timers;
    private readonly bool[] _ignoreFeedback;
    private readonly long[] _ignoreUntil;
    private readonly int _suppresionTimeMs;
    
    public FeedbackSuppressor(int count, int suppresionTimeMs)
    {
        _timers = new System.Threading.Timer[count];
        _ignoreFeedback = new bool[count];
        _ignoreUntil = new long[count];
        _suppresionTimeMs = suppresionTimeMs;

        for (int i = 0; i < count; i++)
        {
            int index = i;
            // Each timer starts disarmed, and the copied index gives each callback its own slot.
            _timers[i] = new System.Threading.Timer(_ => StopIgnoringFeedback(index), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
    }

    public void StartIgnoringFeedback(int index)
    {
        _ignoreFeedback[index] = true;
        // With TickCount64 at 1000 and 200 ms, feedback is ignored until 1200.
        _ignoreUntil[index] = Environment.TickCount64 + _suppresionTimeMs;
        // Re-arming a running timer moves its firing time, so repeated starts extend the window.
        _timers[index].Change(_suppresionTimeMs, System.Threading.Timeout.Infinite);
    }

    public bool IsIgnoringFeedback(int index)
    {
        // Index -1 or one at or past count reports false instead of throwing.
        if(index >= _ignoreFeedback.Length || index == -1)
        {
            return false;
        }
        // A late timer callback of an earlier send may clear the flag inside a newer window.
        return _ignoreFeedback[index] || Environment.TickCount64 < _ignoreUntil[index];
    }

    private void StopIgnoringFeedback(int index)
    {
        _ignoreFeedback[index] = false;
    }
}
