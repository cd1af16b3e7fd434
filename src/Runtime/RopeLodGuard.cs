using System;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Stops both rope tweaks that <see cref="RopeLod"/> serves, since they share its code:
/// a failure in it is a failure of both.
/// </summary>
internal static class RopeLodGuard
{
    /// <summary>
    /// Only one setting is checked, because Stop always stops both together.
    /// </summary>
    public static bool IsStopped =>
        TweakGuard.IsStopped(ModConfig.SkipUnchangedRopes);

    public static void Stop(Exception error)
    {
        TweakGuard.Stop(ModConfig.SkipUnchangedRopes, error, null);
        TweakGuard.Stop(ModConfig.SimplifyDistantRopes, error, null);
    }
}
