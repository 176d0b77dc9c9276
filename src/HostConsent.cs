/*
 * Consent levels, from declined through view-only to full control.
 */
namespace EndpointPilot;

internal enum HostConsent
{
    Declined,
    ViewOnly,
    Control
}
