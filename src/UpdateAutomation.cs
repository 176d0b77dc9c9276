/*
 * Pairs an update state and version with a start action, and an outcome with its version.
 */
namespace EndpointPilot;

internal sealed record ForcedUpdatePlan(ForcedUpdateState State, string Version, Action Begin);

internal sealed record ForcedUpdateResult(ForcedUpdateOutcome Outcome, string Version)
{
}
