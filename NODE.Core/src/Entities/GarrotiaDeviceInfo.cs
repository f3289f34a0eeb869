namespace NODE.Core.Entities
{
    /// <summary>
    /// Fixed USB identifiers and control counts of the device; packet sizes depend on these.
    /// </summary>
    public static class GarrotiaDeviceInfo
    {
        public const int VendorId = 0x3847;

        /// <summary>
        /// Product id for the UDEV driver. (for the updater to compare with)
        /// </summary>
        public const int ProductId = 0x100;
        /// <summary>
        /// Id the device reports in DFU mode, kept separate from ProductId so the two modes can be
        /// told apart.
        /// </summary>
        public const int ProductIdDFU = 0x101;

        /// <summary>
        /// Drives the PkgType steps array and the index range of the behaviour setters; changing it
        /// changes the packet size.
        /// </summary>
        public const int NumberOfKnobs = 12;
        public const ushort MaxNumberOfKnobSteps = 96;
        public const int FineTuneNumberOfKnobSteps = 1001;
        public const int NumberOfEncoders = 14;
        public const int NumberOfSoftButtons = 12;
        public const int NumberOfSwitches = 16;
        public const int MaxAllowedValuesForDiscreteControl = 32;
        public const int MaxParameterNameLength = 14;
    }
}
