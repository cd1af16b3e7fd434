using System.Collections.Generic;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Works out whether a boat is still, by comparing its pose with the one read at the
/// previous physics step.
///
/// Built for <see cref="ItemPlacement"/>, which asks about the same boat many times.
/// Each boat is measured at most once per physics step, so asking again within a step
/// is as cheap as reading the answer already found.
/// </summary>
internal static class BoatMotion
{
    /// What counts as moving is a measure of how far the boat's end could have travelled, not how far
    /// its pivot has: a turn is counted as the distance a point this far from the pivot moves.
    private const float ReachMetres = 20f;
    /// <summary>
    /// 5 mm corresponds to a turn of about 0.0143 degrees: 0.005 m / 20 m = 0.00025 rad.
    /// </summary>
    private const float StillMillimetres = 5f;
    private const float MillimetresPerMetre = 1000f;

    /// How many physics steps may lie between two measurements for them still to be compared.
    private const float MaxStepGap = 1.5f;

    /// How long a boat's state is kept once it has last been measured, so that a boat which
    /// has been unloaded or destroyed is not kept for long. A boat that comes back afterwards
    /// gets a fresh state, which only has it measured as moving, once, rather than being wrong.
    private const float ForgetAfterSeconds = 1f;

    /// <summary>
    /// States are matched by reference to the boat transform.
    /// </summary>
    private static readonly List<BoatState> States = new();

    /// The state of the boat this was last asked about, so asking again about the same boat
    /// skips the search.
    private static BoatState lastState;

    /// True if the boat has not moved since the physics step before this one. The boat is
    /// measured once per physics step; later asks in the same step reuse that answer.
    public static bool IsStill(Transform boat)
    {
        float stepTime = Time.fixedTime;

        // ReferenceEquals compares the reference only, without Unity's overloaded equality.
        if (lastState is null || !ReferenceEquals(lastState.Boat, boat))
            lastState = StateOf(boat, stepTime);
        // Time.fixedTime stays the same throughout one physics step, so it serves as the step's
        // identity.
        if (lastState.StepTime != stepTime)
            lastState.Measure(stepTime);

        return lastState.IsStill;
    }

    private static BoatState StateOf(Transform boat, float stepTime)
    {
        foreach (var state in States)
            if (ReferenceEquals(state.Boat, boat)) return state;

        // Stale states are pruned only when a new boat is added, so a lookup that finds its boat
        // never scans for them.
        ForgetStaleStates(stepTime);
        BoatState created = new(boat);
        States.Add(created);
        return created;
    }

    private static void ForgetStaleStates(float stepTime)
    {
        // Walks backwards so that RemoveAt does not skip the entry that moves into the freed slot.
        for (int i = States.Count - 1; i >= 0; i--)
            if (stepTime - States[i].StepTime > ForgetAfterSeconds)
                States.RemoveAt(i);
    }

    private sealed class BoatState
    {
        public readonly Transform Boat;
        public bool IsStill;

        // Physics time of the last measurement.
        public float StepTime = float.NegativeInfinity;

        private Vector3 position;
        private Quaternion rotation;

        public BoatState(Transform boat) => Boat = boat;

        /// <summary>
        /// A fresh state has StepTime at negative infinity, so its first gap is infinite and the
        /// boat counts as moving. With a 0.02 s physics step, the previous measurement must be less
        /// than 0.03 s old.
        /// </summary>
        public void Measure(float stepTime)
        {
            Vector3 newPosition = Boat.position;
            Quaternion newRotation = Boat.rotation;

            // Still only when the previous measurement was about one physics step ago and the
            // boat has barely moved since then.
            IsStill =
                stepTime - StepTime < MaxStepGap * Time.fixedDeltaTime &&
                MovementMillimetres(newPosition, newRotation) < StillMillimetres;
            // Updated only after the gap test above has used the old value.
            StepTime = stepTime;

            position = newPosition;
            rotation = newRotation;
        }

        private float MovementMillimetres(Vector3 newPosition, Quaternion newRotation)
        {
            float metresMoved = Vector3.Distance(newPosition, position);

            // Quaternion.Angle reads any turn under about 0.16 degrees as 0, so the angle is taken
            // from the turn between the two: its half-angle's tangent is |xyz| / |w|.
            Quaternion turn = Quaternion.Inverse(rotation) * newRotation;
            float degreesTurned = 2f * Mathf.Atan2(new Vector3(turn.x, turn.y, turn.z).magnitude,
                Mathf.Abs(turn.w)) * Mathf.Rad2Deg;

            // Arc length is the angle in radians times the radius: 1 degree at 20 m is about 0.349
            // m.
            float metresTravelledByEnd = degreesTurned * Mathf.Deg2Rad * ReachMetres;

            return (metresMoved + metresTravelledByEnd) * MillimetresPerMetre;
        }
    }
}
