using BepInEx.Configuration;

namespace PerformanceTweaks.Configuration
{
	public enum DistantRopeSimplification
	{
		Off,
		Quality,
		Default,
		Performance
	}

	public enum RopeDistanceOrigin
	{
		Camera,
		Player
	}

	internal static class ModConfig
	{
		const string ItemsSection = "Items";
		const string BoatsSection = "Boats";
		const string RenderingSection = "Rendering";

		public static ConfigEntry<bool> SkipRedundantItemUpdates { get; private set; }
		public static ConfigEntry<bool> SkipUnmovedCrateContents { get; private set; }
		public static ConfigEntry<bool> FreezeIdleShopItems { get; private set; }
		public static ConfigEntry<bool> FoodDescriptionsOnDemand { get; private set; }
		public static ConfigEntry<bool> SkipUnchangedRopes { get; private set; }
		public static ConfigEntry<DistantRopeSimplification> SimplifyDistantRopes { get; private set; }
		public static ConfigEntry<RopeDistanceOrigin> RopeDistanceMeasuredFrom { get; private set; }
		public static ConfigEntry<bool> PauseHiddenRopes { get; private set; }
		public static ConfigEntry<bool> SkipSyncForSailWindShadows { get; private set; }
		public static ConfigEntry<bool> DirtCameraOnDemand { get; private set; }
		public static ConfigEntry<bool> OutlineCamerasOnDemand { get; private set; }

		public static void Bind(ConfigFile config)
		{
			SkipRedundantItemUpdates = config.Bind(ItemsSection, "Skip redundant item updates", true,
				new ConfigDescription("Skips item and crate updates that would change nothing."));
			SkipUnmovedCrateContents = config.Bind(ItemsSection, "Skip unmoved crate contents", true,
				new ConfigDescription("Puts the items inside a crate back into place only after the crate has moved or its contents changed."));
			FreezeIdleShopItems = config.Bind(ItemsSection, "Freeze idle shop items", true,
				new ConfigDescription("Pauses the updates of shop goods while nobody holds or looks at them."));
			FoodDescriptionsOnDemand = config.Bind(ItemsSection, "Food descriptions on demand", true,
				new ConfigDescription("Updates a food's description only while you look at it or hold it."));
			SkipUnchangedRopes = config.Bind(BoatsSection, "Skip unchanged ropes", true,
				new ConfigDescription("Rebuilds a 3D rope only when it has moved on its boat."));
			SimplifyDistantRopes = config.Bind(BoatsSection, "Simplify distant ropes", DistantRopeSimplification.Default,
				new ConfigDescription("Draws distant ropes as the game's flat ropes instead of 3D ropes."));
			RopeDistanceMeasuredFrom = config.Bind(BoatsSection, "Rope distance measured from", RopeDistanceOrigin.Camera,
				new ConfigDescription("Where the distance for Simplify distant ropes is measured from: the camera or your character."));
			PauseHiddenRopes = config.Bind(BoatsSection, "Pause hidden ropes", true,
				new ConfigDescription("Updates ropes you can't see only a few times a second."));
			SkipSyncForSailWindShadows = config.Bind(BoatsSection, "Skip sync for sail wind shadows", true,
				new ConfigDescription("Checks the wind shadow between sails against positions from the last physics step."));
			DirtCameraOnDemand = config.Bind(RenderingSection, "Dirt camera on demand", true,
				new ConfigDescription("Turns the hidden dirt camera on only when it is really needed."));
			OutlineCamerasOnDemand = config.Bind(RenderingSection, "Outline cameras on demand", true,
				new ConfigDescription("Renders the highlight outline cameras only while something is highlighted."));
		}
	}
}
