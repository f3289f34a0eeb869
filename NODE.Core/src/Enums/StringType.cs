/*
 * String type codes grouped by value range: control codes at 0x00 to 0x02 and 0xff, info labels
 * and titles paired at 0x08 to 0x0f, then values, labels and buttons, with twelve entries per
 * group and each group starting at a multiple of 0x10.
 */
namespace NODE.Core.Enums
{
    public enum StringType
    {
        TERMINATOR = 0x00,
        CONTINUATION = 0xff,
        INFO = 0x01,
        MESSAGE = 0x02,

        /// <summary>
        /// Each info slot takes two codes, so INFO_n_LABEL is 0x08 + 2n and its title is one
        /// higher.
        /// </summary>
        INFO_0_LABEL = 0x08,
        INFO_0_TITLE = 0x09,
        INFO_1_LABEL = 0x0a,
        INFO_1_TITLE = 0x0b,
        INFO_2_LABEL = 0x0c,
        INFO_2_TITLE = 0x0d,
        INFO_3_LABEL = 0x0e,
        INFO_3_TITLE = 0x0f,

        /// <summary>
        /// The code for index n is the group base plus n; for example, LABEL_5 = 0x20 + 5 = 0x25.
        /// </summary>
        VALUE_0 = 0x10,
        VALUE_1 = 0x11,
        VALUE_2 = 0x12,
        VALUE_3 = 0x13,
        VALUE_4 = 0x14,
        VALUE_5 = 0x15,
        VALUE_6 = 0x16,
        VALUE_7 = 0x17,
        VALUE_8 = 0x18,
        VALUE_9 = 0x19,
        VALUE_10 = 0x1a,
        VALUE_11 = 0x1b,

        LABEL_0 = 0x20,
        LABEL_1 = 0x21,
        LABEL_2 = 0x22,
        LABEL_3 = 0x23,
        LABEL_4 = 0x24,
        LABEL_5 = 0x25,
        LABEL_6 = 0x26,
        LABEL_7 = 0x27,
        LABEL_8 = 0x28,
        LABEL_9 = 0x29,
        LABEL_10 = 0x2a,
        LABEL_11 = 0x2b,

        BUTTON_0 = 0x30,
        BUTTON_1 = 0x31,
        BUTTON_2 = 0x32,
        BUTTON_3 = 0x33,
        BUTTON_4 = 0x34,
        BUTTON_5 = 0x35,
        BUTTON_6 = 0x36,
        BUTTON_7 = 0x37,
        BUTTON_8 = 0x38,
        BUTTON_9 = 0x39,
        BUTTON_10 = 0x3a,
        BUTTON_11 = 0x3b
    }
}
