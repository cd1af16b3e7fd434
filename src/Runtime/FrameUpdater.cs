using System;
using PerformanceTweaks.Configuration;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// Ticks the tweaks that check their state once a frame rather than from a patch.
///
/// A tweak that throws is stopped for the session, and whatever it changed is
/// put back.
/// </summary>
internal sealed class FrameUpdater : MonoBehaviour
{
    private void Update()
    {
        // Each tweak is guarded on its own, so one that throws does not stop the others.
        PauseHiddenRopes();
        FreezeIdleShopItems();
        RemoveFogWhileOff();
    }

    private static void PauseHiddenRopes()
    {
        if (TweakGuard.IsStopped(ModConfig.PauseHiddenRopes)) return;
        try { HiddenRopePauser.Update(); }
        catch (Exception error)
        {
            // The callback puts back what the tweak changed once it is stopped.
            TweakGuard.Stop(ModConfig.PauseHiddenRopes, error, HiddenRopePauser.ResumeAll);
        }
    }

    private static void FreezeIdleShopItems()
    {
        if (TweakGuard.IsStopped(ModConfig.FreezeIdleShopItems)) return;
        try { ShopItemFreezer.Update(); }
        catch (Exception error)
        {
            TweakGuard.Stop(
                ModConfig.FreezeIdleShopItems, error, ShopItemFreezer.ThawAll);
        }
    }

    private static void RemoveFogWhileOff()
    {
        // Fog removal has no setting of its own, so its name is used as the key for its stopped
        // state.
        if (TweakGuard.IsStopped(FogRemoval.TweakName)) return;
        try { FogRemoval.Update(); }
        catch (Exception error)
        {
            TweakGuard.Stop(FogRemoval.TweakName, error, FogRemoval.RestoreAll);
        }
    }
}
