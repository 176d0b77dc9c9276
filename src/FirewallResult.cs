/*
 * Reports whether a firewall change added, removed, left unchanged or failed.
 */
namespace EndpointPilot;

internal enum FirewallResult
{
    Unchanged,
    Added,
    Removed,
    Failed
}
