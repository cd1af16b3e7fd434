/*
 * Captures a rope's endpoints, up direction, estimated sag and length settings as a value, and
 * Matches compares two captures within small tolerances. Points and up are stored in the parent's
 * local space, so a rope carried along with its parent still matches, while a moved end or a
 * tilted parent does not. The allowed tilt shrinks as the estimated sag grows, capping how far the
 * sag's midpoint can swing.
 */
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Relative endpoints reveal when a connected sheet has moved the cloth
    /// anchor.
    /// </summary>
    internal struct RopeShapeKey
    {
        /// <summary>
        /// Distance under which two endpoints count as the same; IsNear compares it squared.
        /// </summary>
        const float PositionTolerance = 0.001f;
        const float SagSwingTolerance = 0.005f;
        const float LengthTolerance = 0.0001f;
        const float MaxTiltTolerance = 5f * Mathf.Deg2Rad;
        /// <summary>RopeEffect.LateUpdate uses 1.5 / 2 as its curve rate.</summary>
        const float GameCurveRateFactor = 0.75f;
        /// <summary>The midpoint of CheapCatenary's bezier is 75% of its sag.</summary>
        const float BezierMidpointShare = 0.75f;
        /// <summary>RopeEffect.ApplyTension sets the axis from -90 to 90 degrees.</summary>
        const float MaxHalfSagAngleDegrees = 90f;

        Vector3 ropeEnd;
        Vector3 attachmentEnd;
        Vector3 worldUp;
        float sag;
        bool isStowedLine;
        bool ropeEndIsHigher;
        float currentLength;
        float totalLength;
        float width;
        float sailArea;

        /// <summary>
        /// Without a parent, the endpoints and up direction stay in world space.
        /// </summary>
        public static RopeShapeKey Capture(RopeEffect rope, bool isStowedLine)
        {
            Transform parent = rope.transform.parent;
            Vector3 globalRopeEnd = rope.transform.position;
            Vector3 globalAttachmentEnd = rope.attachment.position;
            return new RopeShapeKey
            {
                ropeEnd = parent != null ? parent.InverseTransformPoint(globalRopeEnd) : globalRopeEnd,
                attachmentEnd = parent != null
                    ? parent.InverseTransformPoint(globalAttachmentEnd) : globalAttachmentEnd,
                worldUp = parent != null
                    ? parent.InverseTransformDirection(Vector3.up) : Vector3.up,
                sag = EstimateSag(rope,
                    Vector3.Distance(globalRopeEnd, globalAttachmentEnd)),
                isStowedLine = isStowedLine,
                ropeEndIsHigher = globalRopeEnd.y >= globalAttachmentEnd.y,
                currentLength = rope.currentRopeLength,
                totalLength = rope.totalRopeLength,
                width = rope.ropeWidth,
                sailArea = rope.attachedSailArea
            };
        }

        public bool Matches(RopeShapeKey other)
        {
            if (!IsNear(ropeEnd, other.ropeEnd)
                || !IsNear(attachmentEnd, other.attachmentEnd)
                || isStowedLine != other.isStowedLine)
            {
                return false;
            }
            // A stowed line has no pole-end side-height state.
            if (!isStowedLine)
            {
                if (ropeEndIsHigher != other.ropeEndIsHigher || !IsTiltNear(other))
                    return false;
            }
            return Mathf.Abs(currentLength - other.currentLength) < LengthTolerance
                && Mathf.Abs(totalLength - other.totalLength) < LengthTolerance
                && Mathf.Abs(width - other.width) < LengthTolerance
                && Mathf.Abs(sailArea - other.sailArea) < LengthTolerance;
        }

        bool IsTiltNear(RopeShapeKey other)
        {
            // The tilt can move the bezier midpoint by at most sag * sin(tolerance).
            float minDot = Mathf.Cos(TiltTolerance(Mathf.Max(sag, other.sag)));
            // A normalized dot above cos(tolerance) means the two up vectors are less than the
            // tolerance apart.
            return Vector3.Dot(worldUp.normalized, other.worldUp.normalized) > minDot;
        }

        /// <summary>
        /// Worked case: totalRopeLength 0.6, currentRopeLength 1 and span 10 give freedom 0.4,
        /// curveRate 0.3, angle 36 degrees and sag 0.75 × 10 × 0.3 × sin 36° ≈ 1.32. Abs keeps the
        /// result positive when totalRopeLength exceeds 1 and the angle turns negative.
        /// </summary>
        static float EstimateSag(RopeEffect rope, float span)
        {
            float freedom = 1f - rope.totalRopeLength;
            float curveRate = freedom * Mathf.Clamp01(rope.currentRopeLength)
                              * GameCurveRateFactor;
            float angleDegrees = Mathf.Clamp(
                freedom * MaxHalfSagAngleDegrees, -MaxHalfSagAngleDegrees, MaxHalfSagAngleDegrees);
            return Mathf.Abs(BezierMidpointShare * span * curveRate
                             * Mathf.Sin(angleDegrees * Mathf.Deg2Rad));
        }

        /// <summary>
        /// Five degrees is about 0.087 rad. With sag 1 the allowance 0.087 exceeds 0.005, so the
        /// tolerance becomes 0.005 rad and the midpoint moves at most about 0.005; with sag 0.01
        /// the allowance stays under 0.005 and the full five degrees applies.
        /// </summary>
        static float TiltTolerance(float sag)
        {
            float gameplayAllowance = sag * MaxTiltTolerance;
            return gameplayAllowance > SagSwingTolerance
                ? SagSwingTolerance / sag : MaxTiltTolerance;
        }

        static bool IsNear(Vector3 point, Vector3 other)
        {
            // Squared lengths avoid a square root.
            return (point - other).sqrMagnitude < PositionTolerance * PositionTolerance;
        }
    }
}
