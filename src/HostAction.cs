/*
 * Kinds of remote action on the host: restart, shutdown, update or command.
 */
namespace EndpointPilot;

internal enum HostAction
{
    Restart,
    Shutdown,
    Update,
    Command
}
