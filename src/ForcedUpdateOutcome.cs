/*
 * Outcome of a forced update request, including when it was declined.
 */
namespace EndpointPilot;

internal enum ForcedUpdateOutcome
{
    Started,
    UpToDate,
    Busy,
    Failed,
    Declined
}
