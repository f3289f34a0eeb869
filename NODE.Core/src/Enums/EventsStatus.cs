/*
 * Bit positions in the PkgEvents status mask: switches at bits 0 to 15 and 31, soft buttons at 16
 * to 27, and bits 28 to 30 that together hold one Navigation code rather than three flags.
 */
namespace NODE.Core.Enums;

public enum EventsStatus
{
    // SWITCHES
    SW0 = 0,
    SW1 = 1,
    SW2 = 2,
    SW3 = 3,
    SW4 = 4,
    SW5 = 5,
    SW6 = 6,
    SW7 = 7,
    SW8 = 8,
    SW9 = 9,
    SW10 = 10,
    SW11 = 11,
    SW12 = 12,
    SW13 = 13,
    SW14 = 14,
    SW15 = 15,

    // BUTTONS
    BTN0 = 16,
    BTN1 = 17,
    BTN2 = 18,
    BTN3 = 19,
    BTN4 = 20,
    BTN5 = 21,
    BTN6 = 22,
    BTN7 = 23,
    BTN8 = 24,
    BTN9 = 25,
    BTN10 = 26,
    BTN11 = 27,

    // SWIPE
    SWIPE0 = 28,
    SWIPE1 = 29,
    SWIPE2 = 30,

    SW16 = 31,
}
