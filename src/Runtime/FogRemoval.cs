using HarmonyLib;
using System;
using UnityEngine;

namespace PerformanceTweaks.Runtime;

/// <summary>
/// While volumetric fog is off, strip its two light-scattering effects out of
/// the rendering rather than merely hiding the fog they produce.
///
/// Ticked from <see cref="FrameUpdater"/>. Put back the frame fog comes on,
/// including the attachment's rendering setup, before either effect runs again.
/// </summary>
internal static class FogRemoval
{
    public const string TweakName = "Remove volumetric fog while it is off";

    public static void Update()
    {
        VolufogManager fog = VolufogManager.instance;
        if (fog == null) return;

        // Read every frame, so turning fog off or on in the game's settings takes effect on the
        // next frame.
        bool fogWanted = Settings.volufogOn;

        Match(fog.sunFog, fogWanted);
        Match(fog.moonFog, fogWanted);
    }

    /// Put both effects back the frame this tweak is switched off.
    public static void RestoreAll()
    {
        VolufogManager fog = VolufogManager.instance;
        if (fog == null) return;

        Restore(fog.sunFog);
        Restore(fog.moonFog);
    }

    private static void Match(SimpleLightScattering effect, bool fogWanted)
    {
        var attachment = effect.attachment;

        // An attachment is removed only once it has initialised itself.
        if (!fogWanted &&
            attachment.enabled &&
            IsInitialized(attachment))
        {
            Remove(effect);
        }
        else if (fogWanted && !attachment.enabled)
        {
            // Restoring is keyed on the attachment alone, since Remove always switches both off
            // together.
            Restore(effect);
        }
    }

    /// <summary>
    /// Private game members are reached by name and fail if the game renames them.
    /// </summary>
    private static readonly AccessTools.FieldRef<DirectionalLightAttachment, bool> IsInitialized =
        AccessTools.FieldRefAccess<DirectionalLightAttachment, bool>("Initialized");

    private static readonly Action<DirectionalLightAttachment> UpdateAttachment =
        AccessTools.MethodDelegate<Action<DirectionalLightAttachment>>(
            AccessTools.Method(typeof(DirectionalLightAttachment), "Update"));

    private static readonly Action<SimpleLightScattering> UpdateEffect =
        AccessTools.MethodDelegate<Action<SimpleLightScattering>>(
            AccessTools.Method(typeof(SimpleLightScattering), "Update"));

    private static void Remove(SimpleLightScattering effect)
    {
        // The effect is switched off before the attachment it depends on.
        effect.enabled = false;
        effect.attachment.enabled = false;
    }

    private static void Restore(SimpleLightScattering effect)
    {
        var attachment = effect.attachment;

        if (!attachment.enabled)
        {
            attachment.enabled = true;
            // The rendering setup is rebuilt and both Update methods are run once by hand, so the
            // attachment is current before the effect renders again.
            attachment.InitRendering(effect.Downsample, effect.GetComponent<Camera>());
            UpdateAttachment(attachment);
            UpdateEffect(effect);
        }

        // The effect comes back last, after its attachment is ready.
        if (!effect.enabled)
            effect.enabled = true;
    }
}
