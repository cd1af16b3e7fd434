// The host's part: the mod loader adds the plugin to a new GameObject, the game builds its scene, and the
// engine runs five seconds of frames. What is printed is the plugin's log.
using PerformanceTweaks;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
ExampleScene.Build();
EngineLoop.RunFrames(5 * 50);
