/*
 * Keeps one parameter's value within a min–max range and converts it to and from a whole-number
 * step position; ShouldUpdateOnDevice marks when that step has just changed.
 */
using System;

namespace NODE.Core.Models;

public class DeviceValue
{

    public bool GetBooleanValue()
    {
        return CurrentValue > 0;
    }

    /// <summary>
    /// Writes raw 0 or 1 whatever the range, so a range not starting at 0 is ignored here.
    /// </summary>
    public void FlipBooleanValue()
    {
        CurrentValue = CurrentValue > 0 ? 0 : 1;
    }

    /// <summary>
    /// Example: min 0, max 1, current 0.55, steps 10 gives floor(5.5) = 5.
    /// </summary>
    public void CalculateSteppedValue(ushort steps)
    {
        var newSteppedValue = (ushort)0;
        
        newSteppedValue
            = (ushort)
            Math.Floor((CurrentValue - MinValue) / (MaxValue - MinValue) 
                       * steps);

        // The update flag stays set only for the call that saw the change and clears on the next
        // unchanged call.
        if (newSteppedValue != SteppedValue)
        {
            SteppedValue = newSteppedValue;
            ShouldUpdateOnDevice = true;
        }
        else if (ShouldUpdateOnDevice)
        {
            ShouldUpdateOnDevice = false;
        }
    }

    /// <summary>
    /// Inverse of CalculateSteppedValue; the offset is added after scaling.
    /// </summary>
    public void CalculateValue(ushort steps, float quantizedValueOffset = 0.0f)
    {
        // this might happen if user sets steps to 0 in a plugin for some reason
        if (steps == 0)
        {
            steps = 1;
        }
        // Example: stepped 5, steps 10, range 0 to 1, no offset gives 0.5.
        CurrentValue = (float)SteppedValue / (float)steps * (MaxValue - MinValue) + MinValue + quantizedValueOffset;
    }

    /// <summary>
    /// The cast truncates, so 0.559 of the range gives 55.
    /// </summary>
    public int GetPercentage()
    {
        return (int)((CurrentValue - MinValue) / (MaxValue - MinValue) * 100);
    }

    public float MinValue { get; set; } = 0.0f;
    public float MaxValue { get; set; } = 1.0f;
    public float CurrentValue { get; set; } = 0.0f;
    public string ValueString { get; set; } = "";
    public ushort SteppedValue { get; set; } = 0;
    public bool Enabled { get; set; } = true;
    
    public bool ShouldUpdateOnDevice { get; set; } = false;
}
