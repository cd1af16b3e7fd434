using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Transform and collider setters that skip the write when the setting is on and the value is
    /// within tolerance.
    /// </summary>
    internal static class RedundantWriteGuard
    {
        private const float PositionTolerance = 0.001f;
        private const float RotationToleranceDegrees = 0.1f;
        /// <summary>
        /// Rotations within 0.1 degrees have an absolute quaternion dot of at least cos(0.05
        /// degrees).
        /// </summary>
        private static readonly float MinRotationDot = Mathf.Cos(RotationToleranceDegrees * 0.5f * Mathf.Deg2Rad);

        public static bool IsSkipping
        {
            get { return Configuration.ModConfig.SkipRedundantItemUpdates.Value; }
        }

        public static void SetPosition(Transform transform, Vector3 position)
        {
            if (IsSkipping && IsSamePosition(transform, position))
            {
                return;
            }

            transform.position = position;
        }

        public static void SetRotation(Transform transform, Quaternion rotation)
        {
            if (IsSkipping && IsSameRotation(transform, rotation))
            {
                return;
            }

            transform.rotation = rotation;
        }

        public static void SetLocalScale(Transform transform, Vector3 scale)
        {
            if (IsSkipping && transform.localScale == scale)
            {
                return;
            }

            transform.localScale = scale;
        }

        public static void SetIsTrigger(Collider collider, bool isTrigger)
        {
            if (IsSkipping && collider.isTrigger == isTrigger)
            {
                return;
            }

            collider.isTrigger = isTrigger;
        }

        public static void SetEnabled(Collider collider, bool enabled)
        {
            if (IsSkipping && collider.enabled == enabled)
            {
                return;
            }

            collider.enabled = enabled;
        }

        public static bool IsSamePosition(Transform transform, Vector3 position)
        {
            return (transform.position - position).sqrMagnitude < PositionTolerance * PositionTolerance;
        }

        public static bool IsSameRotation(Transform transform, Quaternion rotation)
        {
            // Absolute dot treats q and -q as the same rotation.
            return Mathf.Abs(Quaternion.Dot(transform.rotation, rotation)) >= MinRotationDot;
        }
    }
}
