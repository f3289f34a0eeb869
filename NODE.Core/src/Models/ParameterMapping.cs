using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NODE.Core.Entities;
using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// Binds one plugin parameter to one control of the device on a profile page. Steps is stored;
/// CurrentSteps, DeviceValue and the fine tuning state only live while the profile is in use.
/// </summary>
public class ParameterMapping : IParameterMapping
{
    /// <summary>
    /// Backing field of Steps; the database reads and writes it directly, so after loading, the
    /// Steps setter has to be run again to work out CurrentSteps.
    /// </summary>
    private ushort steps;

    public ParameterMapping()
    {
    }

    [Key]
    public int Id { get; set; }

    public int ParameterId { get; set; }

    [ForeignKey("ParameterId")]
    public Parameter Parameter { get; set; }

    public int ProfilePageId { get; set; }

    [JsonIgnore]
    [ForeignKey("ProfilePageId")]
    public ProfilePage ProfilePage { get; set; }

    /// <summary>
    /// 0 to 11 are the knobs, 12 to 23 the soft buttons; -1 means not placed on the device.
    /// </summary>
    public int DeviceIndex { get; set; }

    public ControlType ControlType { get; set; }

    public ControlBehaviorType ControlBehaviorType { get; set; }

    /// <summary>
    /// Number of values the parameter takes on this control (2 for on/off, 0 for continuous).
    /// Setting it works out CurrentSteps again.
    /// </summary>
    public ushort Steps
    {
        get => steps;
        set
        {
            steps = value;
            UpdateCurrentSteps();
        }
    }

    /// <summary>
    /// Highest step the device reports for this control: one less than Steps for stepped
    /// controls, MaxNumberOfKnobSteps for continuous knobs and FineTuneNumberOfKnobSteps while
    /// fine tuning.
    /// </summary>
    [NotMapped]
    public ushort CurrentSteps { get; set; }

    public float MinValue { get; set; }

    public float MaxValue { get; set; }

    [NotMapped]
    public DeviceValue DeviceValue { get; set; } = new DeviceValue();

    [NotMapped]
    public bool DeviceValueDirty { get; set; }

    [NotMapped]
    public bool FineTuning { get; set; }

    /// <summary>
    /// Turns the stepped value the device reported into the parameter value sent to the DAW.
    /// </summary>
    public void UpdateDeviceValue()
    {
        DeviceValue.CalculateValue(CurrentSteps);
    }

    /// <summary>
    /// Takes the range the DAW reported as the mapping's range, gives a quantized parameter on a
    /// knob one step per value and works out the stepped value for the device.
    /// </summary>
    public void ConfigureFromDeviceValue()
    {
        MinValue = DeviceValue.MinValue;
        MaxValue = DeviceValue.MaxValue;

        if (IsKnob())
        {
            if (steps == 0 && Parameter != null && Parameter.Discrete)
            {
                int values = (int)Math.Round(DeviceValue.MaxValue - DeviceValue.MinValue) + 1;
                if (values >= 2 && values <= GarrotiaDeviceInfo.MaxAllowedValuesForDiscreteControl)
                {
                    steps = (ushort)values;
                    if (ControlBehaviorType == ControlBehaviorType.Continuous)
                    {
                        ControlBehaviorType = ControlBehaviorType.Discrete;
                    }
                }
            }
        }
        else if (steps < 2)
        {
            steps = 2;
        }

        UpdateCurrentSteps();
        DeviceValue.CalculateSteppedValue(CurrentSteps);
        DeviceValueDirty = true;
    }

    /// <summary>
    /// Chooses knob or button and the behaviour from Steps: 1 or 2 values make an on/off button,
    /// up to MaxAllowedValuesForDiscreteControl values a stepped knob, anything else (0 included)
    /// a continuous knob.
    /// </summary>
    public void InferControlBehaviorType()
    {
        if (ControlType == ControlType.Hierarchy)
        {
            return;
        }

        if (steps == 1 || steps == 2)
        {
            ControlType = ControlType.Button;
            if (!IsButtonBehavior(ControlBehaviorType))
            {
                ControlBehaviorType = ControlBehaviorType.Toggle;
            }
        }
        else
        {
            ControlType = ControlType.Knob;
            if (steps == 0 || steps > GarrotiaDeviceInfo.MaxAllowedValuesForDiscreteControl)
            {
                if (ControlBehaviorType != ControlBehaviorType.Pan)
                {
                    ControlBehaviorType = ControlBehaviorType.Continuous;
                }
            }
            else if (ControlBehaviorType != ControlBehaviorType.DiscreteWrapping)
            {
                ControlBehaviorType = ControlBehaviorType.Discrete;
            }
        }

        UpdateCurrentSteps();
    }

    /// <summary>
    /// For parameters of the DAW's own devices, which come without a step count: a quantized
    /// parameter with two values becomes an on/off button, one with more values a stepped knob,
    /// and any other a continuous knob, bipolar when its range is centred on 0.
    /// </summary>
    public void InferTypesFromAbletonNativeParameter()
    {
        float min = DeviceValue.MinValue;
        float max = DeviceValue.MaxValue;

        if (Parameter != null && Parameter.Discrete)
        {
            int values = (int)Math.Round(max - min) + 1;
            if (values <= 2)
            {
                ControlType = ControlType.Button;
                ControlBehaviorType = ControlBehaviorType.Toggle;
                steps = 2;
            }
            else
            {
                ControlType = ControlType.Knob;
                ControlBehaviorType = values <= GarrotiaDeviceInfo.MaxAllowedValuesForDiscreteControl
                    ? ControlBehaviorType.Discrete
                    : ControlBehaviorType.Continuous;
                steps = (ushort)Math.Min(values, ushort.MaxValue);
            }
        }
        else
        {
            ControlType = ControlType.Knob;
            ControlBehaviorType = min < 0 && max > 0 && Math.Abs(min + max) < 0.0001f
                ? ControlBehaviorType.Pan
                : ControlBehaviorType.Continuous;
            steps = 0;
        }


        UpdateCurrentSteps();
    }

    /// <summary>
    /// Returns whether the stepped value was taken: false when the control is disabled or the
    /// value is the one it already has. Values past CurrentSteps are cut to it.
    /// </summary>
    public bool UpdateSteppedValue(ushort value)
    {
        if (!DeviceValue.Enabled)
        {
            return false;
        }

        if (CurrentSteps == 0)
        {
            UpdateCurrentSteps();
        }

        ushort steppedValue = Math.Min(value, CurrentSteps);
        if (DeviceValue.SteppedValue == steppedValue)
        {
            return false;
        }

        DeviceValue.SteppedValue = steppedValue;
        return true;
    }

    /// <summary>
    /// Fine tuning only applies to continuous knobs; it changes the resolution, so the stepped
    /// value is worked out again and the device needs the update.
    /// </summary>
    public void ChangeFineTuningMode(bool fineTuningMode)
    {
        FineTuning = fineTuningMode && IsKnob()
                     && (ControlBehaviorType == ControlBehaviorType.Continuous || ControlBehaviorType == ControlBehaviorType.Pan);
        UpdateCurrentSteps();
        DeviceValue.CalculateSteppedValue(CurrentSteps);
        DeviceValueDirty = true;
    }

    /// <summary>
    /// Takes over everything but the identity (Id and the page it sits on); the device value is
    /// copied, not shared.
    /// </summary>
    public void CopyFrom(IParameterMapping parameterMapping)
    {
        ParameterId = parameterMapping.ParameterId;
        Parameter = parameterMapping.Parameter;
        DeviceIndex = parameterMapping.DeviceIndex;
        ControlType = parameterMapping.ControlType;
        ControlBehaviorType = parameterMapping.ControlBehaviorType;
        MinValue = parameterMapping.MinValue;
        MaxValue = parameterMapping.MaxValue;
        FineTuning = parameterMapping.FineTuning;
        DeviceValue source = parameterMapping.DeviceValue ?? new DeviceValue();
        DeviceValue = new DeviceValue
        {
            MinValue = source.MinValue,
            MaxValue = source.MaxValue,
            CurrentValue = source.CurrentValue,
            ValueString = source.ValueString,
            SteppedValue = source.SteppedValue,
            Enabled = source.Enabled,
            ShouldUpdateOnDevice = source.ShouldUpdateOnDevice
        };
        Steps = parameterMapping.Steps;
        DeviceValueDirty = true;
    }

    private bool IsKnob()
    {
        return ControlType == ControlType.Knob;
    }

    private static bool IsButtonBehavior(ControlBehaviorType behaviorType)
    {
        return behaviorType == ControlBehaviorType.Toggle
               || behaviorType == ControlBehaviorType.Momentary
               || behaviorType == ControlBehaviorType.ABToggle
               || behaviorType == ControlBehaviorType.Suspto;
    }

    private void UpdateCurrentSteps()
    {
        if (IsKnob())
        {
            if (FineTuning)
            {
                CurrentSteps = GarrotiaDeviceInfo.FineTuneNumberOfKnobSteps;
            }
            else if (steps < 2 || steps > GarrotiaDeviceInfo.MaxNumberOfKnobSteps)
            {
                CurrentSteps = GarrotiaDeviceInfo.MaxNumberOfKnobSteps;
            }
            else
            {
                CurrentSteps = (ushort)(steps - 1);
            }
        }
        else
        {
            CurrentSteps = steps < 2 ? (ushort)1 : (ushort)(steps - 1);
        }
    }
}
