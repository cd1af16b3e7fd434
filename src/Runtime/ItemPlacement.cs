using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Places an item on its boat where its twin sits on the walk collider, carrying the twin's
/// pose from walk-collider space into the boat's space.
/// </summary>
internal static class ItemPlacement
{
    /// <summary>
    /// Set the real item where the twin is, but only while the boat is still. Returns false
    /// when the game should place the item itself. Nothing is written when the item is
    /// already in place.
    /// </summary>
    public static bool TryPlace(Transform twin, ShipItem item)
    {
        // Returning false hands the item back to the game's own placement.
        if (!RedundantWriteGuard.IsSkipping)
            return false;

        Transform actualBoat = item.currentActualBoat;
        // A moving boat is left to the game, which places the item every frame anyway.
        if (actualBoat is null || !BoatMotion.IsStill(actualBoat))
            return false;

        Transform walkCol = item.currentWalkCol;
        // Takes the twin's position into walk-collider local space, then out into the boat's world
        // space.
        Vector3 target = actualBoat.TransformPoint(
            walkCol.InverseTransformPoint(twin.position));

        // The twin's rotation relative to the walk collider is applied to the boat. The order of
        // multiplication matters.
        Quaternion targetRotation =
            actualBoat.rotation * (Quaternion.Inverse(walkCol.rotation) * twin.rotation);

        Transform transform = item.transform;
        if (RedundantWriteGuard.IsSamePosition(transform, target) &&
            RedundantWriteGuard.IsSameRotation(transform, targetRotation))
        {
            // Returns true even when nothing is written, so the game does not write the same pose
            // again.
            return true;
        }

        transform.position = target;
        transform.rotation = targetRotation;
        return true;
    }
}
