using HarmonyLib;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
	/// Draws a rope the same way RopeEffect does, but orders its ends and sags it
	/// against the given up direction.
	internal static class UprightRope
	{
		static readonly AccessTools.FieldRef<RopeEffect, Transform> AttachmentOne =
			AccessTools.FieldRefAccess<RopeEffect, Transform>("attachmentOne");
		static readonly AccessTools.FieldRef<RopeEffect, Transform> AttachmentTwo =
			AccessTools.FieldRefAccess<RopeEffect, Transform>("attachmentTwo");

		static readonly System.Action<RopeEffect> ApplyLimits = RopeMethod("ApplyLimits");
		static readonly System.Action<RopeEffect> DisplayRope = RopeMethod("DisplayRope");

		const float CurveRateFactor = 0.75f;
		const float MaxSagDegrees = 180f;
		const float UprightDegrees = 90f;

		public static void Build(RopeEffect rope, Vector3 up)
		{
			AssignEnds(rope, up);
			ApplyLimits(rope);
			ApplyTension(rope, up);
			DisplayRope(rope);
		}

		static System.Action<RopeEffect> RopeMethod(string name)
		{
			return AccessTools.MethodDelegate<System.Action<RopeEffect>>(
				AccessTools.Method(typeof(RopeEffect), name));
		}

		static void AssignEnds(RopeEffect rope, Vector3 up)
		{
			var rope_ = rope.transform;
			var attachment = rope.attachment;
			// Sheets always start at their attachment; other ropes start at their upper end
			var storeRopeAsOne = !rope.sheet && !rope.jibSheet
				&& Vector3.Dot(rope_.position - attachment.position, up) >= 0f;
			AttachmentOne(rope) = storeRopeAsOne ? rope_ : attachment;
			AttachmentTwo(rope) = storeRopeAsOne ? attachment : rope_;
		}

		static void ApplyTension(RopeEffect rope, Vector3 up)
		{
			var attachmentOne = AttachmentOne(rope);
			var attachmentTwo = AttachmentTwo(rope);
			attachmentOne.LookAt(attachmentTwo, up);
			attachmentTwo.LookAt(attachmentOne, up);

			var slack = 1f - rope.totalRopeLength;
			rope.curveRate = slack * rope.currentRopeLength * CurveRateFactor;

			// Turns the rope downward only as much as its far end has drifted from vertical
			var uprightness = (UprightDegrees - Vector3.Angle(attachmentTwo.forward, up)) / UprightDegrees;
			var maxSag = slack * MaxSagDegrees;
			attachmentOne.Rotate(Vector3.right * (0.5f - 0.5f * uprightness) * maxSag);
			attachmentTwo.Rotate(Vector3.right * (0.5f + 0.5f * uprightness) * maxSag);
		}
	}
}
