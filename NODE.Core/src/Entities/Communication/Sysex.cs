namespace NODE.Core.Entities.Communication
{
    /// <summary>
    /// MIDI system exclusive framing. Every byte between the start and end markers must stay below
    /// 0x80, which all values here do.
    /// </summary>
    public static class Sysex
    {
        // Info about what the byte stream contains
        public const byte SYSEX_START_BYTE = 0xF0;
        /// <summary>
        /// The standard MIDI end-of-exclusive marker.
        /// </summary>
        public const byte SYSEX_END_BYTE = 0xF7;

        // These are delimiters to make parsing on the client easier (i.e. can't have consecutive integers without separation)
        public const byte SYSEX_SEPARATOR = 0x7C;       // To separate multiple info about a header

        /// <summary>
        /// Only values between 16 and 29 will pass through. Values must not have their bits altered. (i.e. NOT ASCII printable)
        /// </summary>

        // Headers from tracker to this program (previous passthrough mode) and from this program to garrotia (new passthrough mode)
        public const byte SYSEX_HEADER_DEVICE_INFO          = 0x10; // 16

        /// <summary>
        /// Process and display values are sent under separate headers.
        /// </summary>
        public const byte SYSEX_HEADER_PARAMETER_PROCESS_VALUE    = 0x11; // 17
        public const byte SYSEX_HEADER_PARAMETER_DISPLAY_VALUE    = 0x12; // 18
        public const byte SYSEX_HEADER_PARAMETER_INFO       = 0x13; // 19
        /// <summary>
        /// Marks the end of a device-info sequence, so the receiver knows the parameter list is
        /// complete.
        /// </summary>
        public const byte SYSEX_HEADER_DEVICE_INFO_DONE     = 0x14; // 20
        public const byte SYSEX_HEADER_PRESET_INFO          = 0x15; // 21

        /// <summary>
        /// Values 0x16 to 0x19 are still inside the 16 to 29 pass-through window noted above.
        /// </summary>
        public const byte SYSEX_HEADER_NO_DEVICE_SELECTED   = 0x16; // 22
        public const byte SYSEX_HEADER_TRACK_INFO           = 0x17; // 23
        public const byte SYSEX_HEADER_UNDO_REDO_STATE      = 0x18; // 24
        public const byte SYSEX_HEADER_SEND_PARAMETERS_DONE = 0x19; // 25

        // Headers from this program ONLY (new passthrough mode)    DO NOT CHANGE THESE AS THEY NEED TO MATCH THE ENUM VALUES
        public const byte SYSEX_HEADER_GET_PARAMETERS       = 0x1A; // 26
        /// <summary>
        /// 0x1A to 0x1D must match the enum values named in the comment above, so they cannot be
        /// renumbered on their own.
        /// </summary>
        public const byte SYSEX_HEADER_GET_PRESETS          = 0x1B; // 27

        public const byte SYSEX_HEADER_UNDO                 = 0x1c; // 28
        public const byte SYSEX_HEADER_REDO                 = 0x1d; // 29

        /// <summary>
        /// Navigation and connection headers start at 0x20, outside the 16 to 29 pass-through
        /// window.
        /// </summary>
        public const byte SYSEX_HEADER_NEXT_DEVICE          = 0x20; // 32
        public const byte SYSEX_HEADER_PREVIOUS_DEVICE      = 0x21; // 33

        public const byte SYSEX_HEADER_NEXT_TRACK           = 0x22; // 34
        public const byte SYSEX_HEADER_PREVIOUS_TRACK       = 0x23; // 35

        public const byte SYSEX_HEADER_BYPASS               = 0x24; // 36
        public const byte SYSEX_HEADER_CONNECT              = 0x25; // 37
        public const byte SYSEX_HEADER_DISCONNECT           = 0x26; // 38
        /// <summary>
        /// Last header value; 0x28 to 0x3F are not used by any header here.
        /// </summary>
        public const byte SYSEX_HEADER_PAGE_MAP             = 0x27; // 39

        /// <summary>
        /// Knob and button ranges start at 0x40, above all header values.
        /// </summary>
        public const byte SYSEX_KNOBS_START               = 0x40; // 64
        public const byte SYSEX_BUTTONS_START               = 0x41; // 65
    }
}
