/*
 * Bit positions in the PkgEvents event mask: switches SW0 to SW15 at bits 0 to 15, encoders at 16
 * to 29, touch at 30 and SW16 at 31.
 */
namespace NODE.Core.Enums;

public enum EventsEvent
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

    // ENCODERS
    EN0 = 16,
    EN1 = 17,
    EN2 = 18,
    EN3 = 19,
    EN4 = 20,
    EN5 = 21,
    EN6 = 22,
    EN7 = 23,
    EN8 = 24,
    EN9 = 25,
    EN10 = 26,
    EN11 = 27,
    EN12 = 28,
    EN13 = 29,

    TOUCH = 30,
    SW16 = 31,
}
