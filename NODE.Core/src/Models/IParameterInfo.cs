namespace NODE.Core.Models
{
    /// <summary>
    /// Read-only view of one parameter's current value and its display text.
    /// </summary>
    public interface IParameterInfo
    {
        /// <summary>
        /// Unique within one device.
        /// </summary>
        int Id { get; }

        string Name { get; }

        float Value { get; }

        string DisplayValue { get; }
    }
}
