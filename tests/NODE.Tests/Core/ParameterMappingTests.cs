/*
 * Checks how ParameterMapping turns a parameter's step count into a control type and how it
 * accepts device values. It also checks one property of scan-job cloning.
 */
using NODE.Core.Entities;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.PluginScan;

namespace NODE.Tests.Core;

public class ParameterMappingTests
{
    /// <summary>
    /// Two steps make a toggle button with one step. Five steps make a discrete knob with four
    /// steps. Zero steps make a continuous knob at the device's maximum resolution.
    /// </summary>
    [Theory]
    [InlineData(2, ControlType.Button, ControlBehaviorType.Toggle, 1)]
    [InlineData(5, ControlType.Knob, ControlBehaviorType.Discrete, 4)]
    [InlineData(0, ControlType.Knob, ControlBehaviorType.Continuous, GarrotiaDeviceInfo.MaxNumberOfKnobSteps)]
    public void StepsDecideControlBehaviourAndDeviceResolution(ushort steps, ControlType type, ControlBehaviorType behaviour, int currentSteps)
    {
        var mapping = new ParameterMapping { Steps = steps };

        mapping.InferControlBehaviorType();

        Assert.Equal((type, behaviour, (ushort)currentSteps), (mapping.ControlType, mapping.ControlBehaviorType, mapping.CurrentSteps));
    }

    [Fact]
    public void SteppedValueIsClampedRepeatsAndDisabledControlsAreRefusedAndFineTuningOnlyOnContinuousKnobs()
    {
        var mapping = new ParameterMapping { ControlType = ControlType.Knob, ControlBehaviorType = ControlBehaviorType.Continuous, Steps = 0 };

        // 500 is above the knob range, so it is clamped to MaxNumberOfKnobSteps. Sending the same
        // value again reports no change and returns false.
        Assert.True(mapping.UpdateSteppedValue(500));
        Assert.Equal(GarrotiaDeviceInfo.MaxNumberOfKnobSteps, mapping.DeviceValue.SteppedValue);
        Assert.False(mapping.UpdateSteppedValue(500));

        mapping.ChangeFineTuningMode(true);
        Assert.Equal(GarrotiaDeviceInfo.FineTuneNumberOfKnobSteps, mapping.CurrentSteps);

        var stepped = new ParameterMapping { ControlType = ControlType.Knob, ControlBehaviorType = ControlBehaviorType.Discrete, Steps = 4 };
        // Fine tuning applies to continuous knobs, so on this discrete knob the flag stays off.
        stepped.ChangeFineTuningMode(true);
        Assert.False(stepped.FineTuning);
        stepped.DeviceValue.Enabled = false;
        // A disabled device value refuses the update even though the step is in range.
        Assert.False(stepped.UpdateSteppedValue(1));
    }

    [Fact]
    public void ACloneOfAScanJobStaysInItsSession()
    {
        var job = new PluginScanJob { PluginPath = "/plugins/StubCompressor.vst3", Status = ScanStatus.Scanning, SessionId = Guid.NewGuid() };

        Assert.Equal(job.SessionId, job.Clone().SessionId);
    }
}
