/*
 * Holds a remote command's outcome, its exit code and its output text.
 */
namespace EndpointPilot;

internal sealed record RemoteCommandResult(RemoteCommandOutcome Outcome, int ExitCode, string Output);
