/*
 * Chooses the point from which rope distance is measured.
 */
namespace PerformanceTweaks.Configuration;

public enum RopeDistanceOrigin
{
    Camera,
    Player,
}
