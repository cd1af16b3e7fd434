using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using PerformanceTweaks.Patches;
using PerformanceTweaks.Runtime;
using UnityEngine;

namespace PerformanceTweaks
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.melterio.performancetweaks";
        public const string PLUGIN_NAME = "Performance Tweaks";
        public const string PLUGIN_VERSION = "1.0.0";

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Log is set first so the catch below can report failures from any later step.
            Log = Logger;

            // Any failure leaves the plugin inactive: FrameUpdater is only added once patches and
            // handlers are in place.
            try
            {
                ModConfig.Bind(Config);
                LogSettings();
                ApplyHarmonyPatches();
                // Handlers make toggles take effect without a restart, by flagging ropes for
                // rebuild or reapplying the dirt camera state.
                ApplySettingChangesImmediately();
                gameObject.AddComponent<FrameUpdater>();
            }
            catch (System.Exception e)
            {
                Log.LogError($"{PLUGIN_NAME} failed to load and will not activate: {e}");
                return;
            }

            Log.LogInfo($"{PLUGIN_NAME} v{PLUGIN_VERSION} loaded.");
        }

        private void LogSettings()
        {
            Log.LogInfo("Configuration:");

            foreach (var setting in Config)
            {
                Log.LogInfo($"  {setting.Key.Key}: {setting.Value.BoxedValue}");
            }
        }

        private static void ApplyHarmonyPatches()
        {
            var harmony = new Harmony(PLUGIN_GUID);
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            foreach (var patched in harmony.GetPatchedMethods())
            {
                Log.LogInfo($"Patched {patched.DeclaringType}.{patched.Name}");
            }
        }

        /// <summary>
        /// Subscriptions are made once from Awake and never removed.
        /// </summary>
        private static void ApplySettingChangesImmediately()
        {
            ModConfig.SkipUnchangedRopes.SettingChanged += (sender, args) => RopeLod.RebuildAll();
            ModConfig.SimplifyDistantRopes.SettingChanged += (sender, args) => RopeLod.RebuildAll();
            ModConfig.DirtCameraOnDemand.SettingChanged += (sender, args) => DirtCameraSwitch.Apply(MasterPainter.instance);
            ModConfig.OutlineCamerasOnDemand.SettingChanged += (sender, args) => OutlineEffectPatch.Forget();
        }
    }
}
