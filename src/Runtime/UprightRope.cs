/*
 * Reproduces the end of the game's rope update for a given up direction: chooses which transform
 * is attachmentOne, runs the private ApplyLimits, aims and tilts both ends while setting
 * curveRate, then runs the private DisplayRope. The order in Build matters, since ApplyTension
 * reads the ends AssignEnds chose and DisplayRope runs only after both ends are set. Private
 * fields and methods are reached through HarmonyLib accessors created once.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Builds the game's own final rope state for a nearly vertical line: the
    /// idle ends, then ApplyLimits, ApplyTension, then DisplayRope.
    /// </summary>
    internal static class UprightRope
    {
        static readonly AccessTools.FieldRef<RopeEffect, Transform> AttachmentOne =
            AccessTools.FieldRefAccess<RopeEffect, Transform>("attachmentOne");
        static readonly AccessTools.FieldRef<RopeEffect, Transform> AttachmentTwo =
            AccessTools.FieldRefAccess<RopeEffect, Transform>("attachmentTwo");
        /// <summary>RopeEffect.LateUpdate uses 1.5 / 2 as its curve rate.</summary>
        const float CurveRateFactor = 0.75f;
        /// <summary>RopeEffect.ApplyTension allows a +/-180 degree sag.</summary>
        const float MaxSagDegrees = 180f;
        /// <summary>Below this angle from the world axis, use the vertical branch.</summary>
        const float UprightDegrees = 90f;

        static readonly Action<RopeEffect> ApplyLimits = RopeMethod("ApplyLimits");
        static readonly Action<RopeEffect> DisplayRope = RopeMethod("DisplayRope");

        public static void Build(RopeEffect rope, Vector3 up)
        {
            AssignEnds(rope, up);
            ApplyLimits(rope);
            ApplyTension(rope, up);
            DisplayRope(rope);
        }

        static Action<RopeEffect> RopeMethod(string name)
        {
            return AccessTools.MethodDelegate<Action<RopeEffect>>(
                AccessTools.Method(typeof(RopeEffect), name));
        }

        static void AssignEnds(RopeEffect rope, Vector3 up)
        {
            Transform ropeEnd = rope.transform;
            Transform attachment = rope.attachment;
            // Sheets and jib sheets always take the attachment as attachmentOne; other ropes put
            // first whichever end lies at or above the other along up.
            bool ropeEndIsUp = !rope.sheet && !rope.jibSheet
                && Vector3.Dot(ropeEnd.position - attachment.position, up) >= 0f;
            AttachmentOne(rope) = ropeEndIsUp ? ropeEnd : attachment;
            AttachmentTwo(rope) = ropeEndIsUp ? attachment : ropeEnd;
        }

        static void ApplyTension(RopeEffect rope, Vector3 up)
        {
            Transform attachmentOne = AttachmentOne(rope);
            Transform attachmentTwo = AttachmentTwo(rope);
            // Each end faces the other, with up fixing their roll so that the local right axis
            // used for the sag rotation stays perpendicular to up.
            attachmentOne.LookAt(attachmentTwo, up);
            attachmentTwo.LookAt(attachmentOne, up);

            float freedom = 1f - rope.totalRopeLength;
            rope.curveRate = freedom * rope.currentRopeLength * CurveRateFactor;
            float angleToUp = Vector3.Angle(attachmentTwo.forward, up);
            // Worked case with freedom 0.2, so 36 degrees of sag: when attachmentTwo faces
            // straight up, uprightness is 1, attachmentOne turns 0 and attachmentTwo 36 degrees;
            // on a level line uprightness is 0 and each end turns 18.
            float uprightness = (UprightDegrees - angleToUp) / UprightDegrees;
            float sagDegrees = freedom * MaxSagDegrees;
            attachmentOne.Rotate(
                Vector3.right * (0.5f - 0.5f * uprightness) * sagDegrees, Space.Self);
            attachmentTwo.Rotate(
                Vector3.right * (0.5f + 0.5f * uprightness) * sagDegrees, Space.Self);
        }
    }
}
