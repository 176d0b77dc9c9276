/*
 * Outcome of a remote command, with timeout distinct from failure and decline.
 */
namespace EndpointPilot;

internal enum RemoteCommandOutcome
{
    Completed,
    TimedOut,
    Failed,
    Declined
}
