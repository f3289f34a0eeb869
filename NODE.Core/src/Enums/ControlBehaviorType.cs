/*
 * PkgType maps six of these nine values to 2-bit device codes.
 */
namespace NODE.Core.Enums;

public enum ControlBehaviorType
{
    Continuous,
    Pan,
    Discrete,
    DiscreteWrapping,
    Disabled,
    Toggle,
    Momentary,
    ABToggle,
    Suspto,
}
