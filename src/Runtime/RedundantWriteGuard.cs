using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Transform and collider writes the game makes every frame whether or not they change anything.
/// While the tweak is on, a write that would leave the value as it is is skipped.
/// </summary>
internal static class RedundantWriteGuard
{
    /// 1 mm.
    private const float PositionTolerance = 0.001f;
    /// <summary>
    /// With 0.1 degrees, MinRotationDot is cos(0.05 degrees), about 0.99999962.
    /// </summary>
    private const float RotationToleranceDegrees = 0.1f;

    /// The dot product of two unit quaternions that lie RotationToleranceDegrees apart
    /// is the cosine of half that angle.
    private static readonly float MinRotationDot =
        Mathf.Cos(RotationToleranceDegrees * 0.5f * Mathf.Deg2Rad);

    public static bool IsSkipping => TweakGuard.IsOn(ModConfig.SkipRedundantItemUpdates);

    /// Whether the transform's world position is already within <see cref="PositionTolerance"/>
    /// of this value.
    public static bool IsSamePosition(Transform transform, Vector3 position) =>
        (transform.position - position).sqrMagnitude < PositionTolerance * PositionTolerance;

    /// Whether the transform's world rotation is already within
    /// <see cref="RotationToleranceDegrees"/> of this quaternion. Takes the absolute value of
    /// the dot product, because one quaternion and its negation are the same orientation.
    public static bool IsSameRotation(Transform transform, Quaternion rotation) =>
        Mathf.Abs(Quaternion.Dot(transform.rotation, rotation)) >= MinRotationDot;

    /// <summary>
    /// When the tweak is off, the write is always made.
    /// </summary>
    public static void SetPosition(Transform transform, Vector3 position)
    {
        if (IsSkipping && IsSamePosition(transform, position)) return;
        transform.position = position;
    }

    public static void SetRotation(Transform transform, Quaternion rotation)
    {
        if (IsSkipping && IsSameRotation(transform, rotation)) return;
        transform.rotation = rotation;
    }

    /// Compared with Unity's own Vector3 equality.
    public static void SetLocalScale(Transform transform, Vector3 scale)
    {
        // Unity's Vector3 equality treats vectors closer than about 1e-5 as equal.
        if (IsSkipping && transform.localScale == scale) return;
        transform.localScale = scale;
    }

    /// Not tolerance-based, unlike the position and rotation guards above: these are booleans.
    public static void SetIsTrigger(Collider collider, bool isTrigger)
    {
        if (IsSkipping && collider.isTrigger == isTrigger) return;
        collider.isTrigger = isTrigger;
    }

    public static void SetEnabled(Collider collider, bool enabled)
    {
        if (IsSkipping && collider.enabled == enabled) return;
        collider.enabled = enabled;
    }
}
