/*
 * Result of one screen grab, separating no change from unavailable or failure.
 */
namespace EndpointPilot;

internal enum GrabResult
{
    Updated,
    NoChange,
    Unavailable,
    Failed
}
