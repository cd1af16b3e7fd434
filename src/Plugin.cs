using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PerformanceTweaks.Runtime;
using PerformanceTweaks.Patches;
using PerformanceTweaks.Configuration;

namespace PerformanceTweaks;

[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string PLUGIN_GUID    = "com.melterio.performancetweaks";
    public const string PLUGIN_NAME    = "Performance Tweaks";
    public const string PLUGIN_VERSION = "1.1.0";

    internal static new ManualLogSource Log { get; private set; } = null!;

    void Awake()
    {
        // Log is assigned before anything else so that a failure in the setup below can still be
        // written to the log.
        Log = Logger;

        // Turn the config file into usable settings before any other setup.
        try
        {
            // Settings are bound before any patch goes in, because the patches read ModConfig
            // values as soon as the game calls them.
            ModConfig.Bind(Config);

            LogSettings();

            ApplyHarmonyPatches();

            // A setting can change while the mod is running; put that change into effect right away.
            ApplySettingChangesImmediately();

            // Ticks the tweaks that check their state once a frame rather than from a patch.
            gameObject.AddComponent<FrameUpdater>();
        }
        catch (Exception error)
        {
            // Some part could not go in, so running this mod at all could leave the game wrong.
            // Stay off rather than patch only part of what these settings promise.
            Log.LogError($"{PLUGIN_NAME} failed to load and will not activate: {error}");
            return;
        }

        Log.LogInfo($"{PLUGIN_NAME} v{PLUGIN_VERSION} loaded.");
    }

    /// The settings in force this session, listed so a log answers "what was on".
    void LogSettings()
    {
        Log.LogInfo("Configuration:");
        foreach (var entry in Config)
            Log.LogInfo($"  {entry.Key.Key}: {entry.Value.BoxedValue}");
    }

    /// Put the patches in this assembly into effect. If the game has changed so
    /// one can no longer be found, only the tweak it would have done stays off -
    /// the rest of the mod, and the game, are left unaffected.
    static void ApplyHarmonyPatches()
    {
        // Patches are owned under the plugin GUID, so the list below holds only this mod's
        // patches, not those of other mods on the same methods.
        var harmony = new Harmony(PLUGIN_GUID);
        foreach (var patchClass in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
        {
            try
            {
                // Each class is patched on its own, so a class that fails leaves only its own
                // patches out.
                _ = harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch (Exception error)
            {
                Log.LogError(
                    $"Could not apply the patches in {patchClass.Name} - the game may have updated. " +
                    $"Its tweak stays off: {error}");
            }
        }

        foreach (var original in harmony.GetPatchedMethods())
            Log.LogInfo($"Patched {original.DeclaringType}.{original.Name}");
    }

    /// <summary>
    /// Put a changed setting straight into effect, so it need not wait for a
    /// world reload: rebuild the ropes at once, show or hide the paint
    /// renderer, and forget the outline cameras. Entries not listed here act
    /// from the next session instead.
    /// </summary>
    static void ApplySettingChangesImmediately()
    {
        // Both rope settings are served by RopeLod, so a change to either rebuilds every rope.
        ModConfig.SkipUnchangedRopes.SettingChanged += (_, _) => RebuildRopes();
        ModConfig.SimplifyDistantRopes.SettingChanged += (_, _) => RebuildRopes();

        // The painter may not exist yet; Apply returns at once on null.
        ModConfig.DirtCameraOnDemand.SettingChanged += (_, _) => DirtCameraSwitch.Apply(MasterPainter.instance);

        ModConfig.OutlineCamerasOnDemand.SettingChanged += (_, _) => OutlineEffectPatch.Forget();
    }

    static void RebuildRopes()
    {
        // Once the rope tweaks have been stopped for the session, a setting change does not bring
        // them back.
        if (RopeLodGuard.IsStopped) return;
        try { RopeLod.RebuildAll(); }
        catch (Exception error) { RopeLodGuard.Stop(error); }
    }
}
