/*
 * Levels for drawing distant ropes flat, from Off to Performance.
 */
namespace PerformanceTweaks.Configuration;

public enum DistantRopeSimplification
{
    Off,
    Quality,
    Default,
    Performance,
}
