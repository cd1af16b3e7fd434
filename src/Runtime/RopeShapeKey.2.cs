using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Captures what decides a rope's shape, in the parent's space so a rope moving with its boat
    /// keeps matching.
    /// </summary>
    internal struct RopeShapeKey
    {
        /// <summary>
        /// Positions must match to within one millimetre.
        /// </summary>
        private const float PositionTolerance = 0.001f;       // one millimetre
        private const float SagSwingTolerance = 0.005f;       // five millimetres of sag swing
        private const float LengthTolerance = 0.0001f;
        private const float MaxTiltTolerance = 0.087266464f;  // five degrees
        private const float GameCurveRateFactor = 0.75f;
        private const float BezierMidpointShare = 0.75f;
        private const float MaxHalfSagAngleDegrees = 90f;

        private Vector3 ropeEnd;
        private Vector3 attachmentEnd;
        private Vector3 worldUp;
        private float sag;
        private bool isStowedLine;
        private bool ropeEndIsHigher;
        private float currentLength;
        private float totalLength;
        private float width;
        private float sailArea;

        public static RopeShapeKey Capture(RopeEffect rope, bool isStowedLine)
        {
            var boat = rope.transform.parent;
            var ropeEndWorld = rope.transform.position;
            var attachmentWorld = rope.attachment.position;

            return new RopeShapeKey
            {
                ropeEnd = boat != null ? boat.InverseTransformPoint(ropeEndWorld) : ropeEndWorld,
                attachmentEnd = boat != null ? boat.InverseTransformPoint(attachmentWorld) : attachmentWorld,
                worldUp = boat != null ? boat.InverseTransformDirection(Vector3.up) : Vector3.up,
                sag = EstimateSag(rope, Vector3.Distance(ropeEndWorld, attachmentWorld)),
                isStowedLine = isStowedLine,
                ropeEndIsHigher = ropeEndWorld.y >= attachmentWorld.y,
                currentLength = rope.currentRopeLength,
                totalLength = rope.totalRopeLength,
                width = rope.ropeWidth,
                sailArea = rope.attachedSailArea
            };
        }

        public bool Matches(RopeShapeKey other)
        {
            if (!IsNear(ropeEnd, other.ropeEnd) || !IsNear(attachmentEnd, other.attachmentEnd)
                || isStowedLine != other.isStowedLine)
            {
                return false;
            }
            // Stowed lines are built upright from the boat, so world tilt and end order only
            // matter for others.
            if (!isStowedLine && (ropeEndIsHigher != other.ropeEndIsHigher || !IsTiltNear(other)))
            {
                return false;
            }
            // Settings the game can change directly must match almost exactly.
            return Mathf.Abs(currentLength - other.currentLength) < LengthTolerance
                && Mathf.Abs(totalLength - other.totalLength) < LengthTolerance
                && Mathf.Abs(width - other.width) < LengthTolerance
                && Mathf.Abs(sailArea - other.sailArea) < LengthTolerance;
        }

        private bool IsTiltNear(RopeShapeKey other)
        {
            // Uses the larger sag of the two keys, so the stricter tolerance applies.
            var threshold = Mathf.Cos(TiltTolerance(Mathf.Max(sag, other.sag)));
            return Vector3.Dot(worldUp.normalized, other.worldUp.normalized) > threshold;
        }

        private static float EstimateSag(RopeEffect rope, float span)
        {
            // A total length of 1 gives no slack and no sag.
            var slack = 1f - rope.totalRopeLength;
            var sagSpanRatio = slack * Mathf.Clamp01(rope.currentRopeLength) * GameCurveRateFactor;
            var halfSagAngle = Mathf.Clamp(slack * MaxHalfSagAngleDegrees, -MaxHalfSagAngleDegrees, MaxHalfSagAngleDegrees);
            return Mathf.Abs(GameCurveRateFactor * span * sagSpanRatio * Mathf.Sin(halfSagAngle * Mathf.Deg2Rad));
        }

        private static float TiltTolerance(float sag)
        {
            // Caps tilt so sag swings at most 5 mm; at 1 m of sag the tolerance is 0.005 rad
            // instead of 0.087.
            return sag * MaxTiltTolerance > SagSwingTolerance
                ? SagSwingTolerance / sag
                : MaxTiltTolerance;
        }

        private static bool IsNear(Vector3 point, Vector3 other)
        {
            return (point - other).sqrMagnitude < PositionTolerance * PositionTolerance;
        }
    }
}
