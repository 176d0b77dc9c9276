/*
 * Byte input action codes from 1, so zero is unnamed; keys included.
 */
namespace EndpointPilot;

internal enum RemoteMouseAction : byte
{
    Move = 1,
    LeftClick = 2,
    RightClick = 3,
    Wheel = 4,
    LeftButtonDown = 5,
    LeftButtonUp = 6,
    RightButtonDown = 7,
    RightButtonUp = 8,
    KeyDown = 9,
    KeyUp = 10
}
