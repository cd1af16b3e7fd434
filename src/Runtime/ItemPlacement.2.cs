using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Moves an item to the spot its twin holds on the walk collider, mapped onto the real boat.
    /// </summary>
    internal static class ItemPlacement
    {
        public static bool TryPlace(Transform twin, ShipItem item)
        {
            if (!RedundantWriteGuard.IsSkipping)
            {
                return false;
            }

            var actualBoat = item.currentActualBoat;
            // Only a still boat takes this path; returning false lets the game place the item
            // itself.
            if (ReferenceEquals(actualBoat, null) || !BoatMotion.IsStill(actualBoat))
            {
                return false;
            }

            var walkCol = item.currentWalkCol;
            var position = actualBoat.TransformPoint(walkCol.InverseTransformPoint(twin.position));
            var rotation = actualBoat.rotation * (Quaternion.Inverse(walkCol.rotation) * twin.rotation);

            var itemTransform = item.transform;
            if (RedundantWriteGuard.IsSamePosition(itemTransform, position)
                && RedundantWriteGuard.IsSameRotation(itemTransform, rotation))
            {
                // True means handled, even when no write was needed.
                return true;
            }

            itemTransform.position = position;
            itemTransform.rotation = rotation;

            return true;
        }
    }
}
