using System.Collections.Generic;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Decides per physics step whether a boat has stayed within 5 mm of its last pose.
    /// </summary>
    internal static class BoatMotion
    {
        private const float ReachMetres = 20f;
        private const float StillMillimetres = 5f;
        private const float MillimetresPerMetre = 1000f;
        private const float MaxStepGap = 1.5f;
        private const float ForgetAfterSeconds = 1f;

        private static readonly List<BoatState> States = new List<BoatState>();
        private static BoatState lastState;

        public static bool IsStill(Transform boat)
        {
            var stepTime = Time.fixedTime;

            // Caches the last boat asked for, since calls tend to repeat for the same boat within
            // a step.
            if (lastState == null || !ReferenceEquals(lastState.Boat, boat))
            {
                lastState = StateOf(boat, stepTime);
            }

            if (lastState.StepTime != stepTime)
            {
                lastState.Measure(stepTime);
            }

            return lastState.IsStill;
        }

        private static BoatState StateOf(Transform boat, float stepTime)
        {
            foreach (var state in States)
            {
                if (ReferenceEquals(state.Boat, boat))
                {
                    return state;
                }
            }

            // States not measured within 1 second are dropped only when a new boat is added.
            ForgetStaleStates(stepTime);

            var fresh = new BoatState(boat);
            States.Add(fresh);
            return fresh;
        }

        private static void ForgetStaleStates(float stepTime)
        {
            for (var i = States.Count - 1; i >= 0; i--)
            {
                if (stepTime - States[i].StepTime > ForgetAfterSeconds)
                {
                    States.RemoveAt(i);
                }
            }
        }

        private sealed class BoatState
        {
            public readonly Transform Boat;
            public float StepTime = float.NegativeInfinity;
            public bool IsStill;

            private Vector3 position;
            private Quaternion rotation;

            public BoatState(Transform boat)
            {
                Boat = boat;
            }

            public void Measure(float stepTime)
            {
                var newPosition = Boat.position;
                var newRotation = Boat.rotation;

                // A gap over 1.5 physics steps since the last measurement counts as moving, so a
                // stale pose never passes as still.
                IsStill = stepTime - StepTime < MaxStepGap * Time.fixedDeltaTime
                    && MovementMillimetres(newPosition, newRotation) < StillMillimetres;
                StepTime = stepTime;
                position = newPosition;
                rotation = newRotation;
            }

            private float MovementMillimetres(Vector3 newPosition, Quaternion newRotation)
            {
                var movedMetres = Vector3.Distance(newPosition, position);
                // Rotation is turned into arc length at 20 m reach; 0.01 degrees gives about 3.5
                // mm.
                var tiltedMetres = Quaternion.Angle(newRotation, rotation) * Mathf.Deg2Rad * ReachMetres;
                return (movedMetres + tiltedMetres) * MillimetresPerMetre;
            }
        }
    }
}
