/*
 * Result of a power request: accepted, declined or failed.
 */
namespace EndpointPilot;

internal enum PowerRequestResult
{
    Accepted,
    Declined,
    Failed
}
