/*
 * Describes a mapping from a parameter to one control on a profile page, with its device index,
 * control and behavior types, step counts, value range, and a device value paired with a dirty
 * flag. Only signatures are declared here, so implementing classes decide how values move between
 * the parameter and the device form and how fine tuning changes the steps.
 */
using NODE.Core.Entities;
using NODE.Core.Enums;

namespace NODE.Core.Models
{
    public interface IParameterMapping
    {
        public int Id { get; set; }

        public int ParameterId { get; set; }
        public Parameter Parameter { get; set; }

        public int ProfilePageId { get; set; }
        public ProfilePage ProfilePage { get; set; }

        public int DeviceIndex { get; set; }

        public ControlType ControlType { get; set; }

        public ControlBehaviorType ControlBehaviorType { get; set; }

        public ushort Steps { get; set; }

        /// <summary>
        /// Controlled by index. This is the step that the device currently is on.
        /// 65535 = uint16 max
        /// </summary>
        public ushort CurrentSteps { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public DeviceValue DeviceValue { get; set; }

        public bool DeviceValueDirty { get; set; }

        public bool FineTuning { get; set; }

        public void UpdateDeviceValue();

        public void ConfigureFromDeviceValue();

        public void InferControlBehaviorType();

        public void InferTypesFromAbletonNativeParameter();

        public bool UpdateSteppedValue(ushort value);

        public void ChangeFineTuningMode(bool fineTuningMode);

        public void CopyFrom(IParameterMapping parameterMapping);
    }
}
