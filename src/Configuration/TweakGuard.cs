/*
 * Switches tweaks off for the rest of the session after an error, keyed by config key; Stop logs
 * once and runs an optional undo.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PerformanceTweaks.Configuration;

internal static class TweakGuard
{
    private static readonly HashSet<string> Stopped = new();

    public static bool IsOn(ConfigEntry<bool> tweak) => tweak.Value && !IsStopped(tweak);

    /// <summary>
    /// The Count check skips hashing while nothing has been stopped.
    /// </summary>
    public static bool IsStopped(ConfigEntryBase tweak) =>
        Stopped.Count > 0 && Stopped.Contains(tweak.Definition.Key);

    public static bool IsStopped(string tweak) => Stopped.Count > 0 && Stopped.Contains(tweak);

    public static void Stop(ConfigEntryBase tweak, Exception error, Action? undo = null)
    {
        Stop(tweak.Definition.Key, error, undo);
    }

    public static void Stop(string tweak, Exception error, Action? undo = null)
    {
        // A repeated stop returns here, so the error is logged and undo run only for the first
        // failure.
        if (!Stopped.Add(tweak)) return;

        Plugin.Log.LogError($"\"{tweak}\" ran into an error and is off until the game restarts: {error}");
        if (undo is null) return;

        try { undo(); }
        catch (Exception undoError) { Plugin.Log.LogError($"\"{tweak}\" could not undo its changes: {undoError}"); }
    }
}
