using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PerformanceTweaks;
using PerformanceTweaks.Configuration;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plugin loaded once, as the example loads it, in the example's scene, with the log captured.
/// </summary>
internal static class Host
{
    private static readonly StringWriter log = new();
    private static readonly Harmony faults = new("tests.faults");

    static Host()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        LoadLog = log.ToString();
        ExampleScene.Build();
        EngineLoop.RunFrame();
    }

    public static string LoadLog { get; }

    public static void Frames(int count = 1) => EngineLoop.RunFrames(count);

    /// <summary>What the log gained while the action ran.</summary>
    public static string LogOf(Action action)
    {
        int start = log.ToString().Length;
        action();
        return log.ToString().Substring(start);
    }

    /// <summary>Runs the action with the setting at the value, then puts the setting back.</summary>
    public static void With<T>(ConfigEntry<T> setting, T value, Action action)
    {
        T before = setting.Value;
        setting.Value = value;
        try { action(); }
        finally { setting.Value = before; }
    }

    /// <summary>Makes the method throw while the action runs.</summary>
    public static void WithFault(MethodBase method, Action action)
    {
        faults.Patch(method, prefix: new HarmonyMethod(typeof(Host), nameof(Throw)));
        try { action(); }
        finally { faults.Unpatch(method, HarmonyPatchType.Prefix, faults.Id); }
    }

    private static bool Throw() => throw new InvalidOperationException("test fault");

    /// <summary>Forgets the stopped tweaks, as a restart of the game would.</summary>
    public static void Restart() =>
        ((HashSet<string>)AccessTools.Field(typeof(TweakGuard), "Stopped").GetValue(null)!).Clear();
}
