/*
 * Update status values: up to date, available, busy or failed.
 */
namespace EndpointPilot;

internal enum ForcedUpdateState
{
    UpToDate,
    Available,
    Busy,
    Failed
}
