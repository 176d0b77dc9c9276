/*
 * Streaming presets ordered from best quality to highest speed.
 */
namespace EndpointPilot;

internal enum StreamingQualityPreset
{
    Quality,
    Balanced,
    Speed
}
