using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
	internal static class ShopItemFreezer
	{
		const string KeepUpdatingMarker = "KeepUpdatingInShop";
		const int IdleFramesBeforeFreezing = 10;
		const float IdleSecondsAfterHolding = 1f;

		static readonly AccessTools.FieldRef<GoPointerButton, bool> IsClicked =
			AccessTools.FieldRefAccess<GoPointerButton, bool>("isClicked");
		static readonly AccessTools.FieldRef<GoPointerButton, GoPointer> StickyClickedBy =
			AccessTools.FieldRefAccess<GoPointerButton, GoPointer>("stickyClickedBy");
		static readonly AccessTools.FieldRef<GoPointerButton, float> FlashOutlineTimer =
			AccessTools.FieldRefAccess<GoPointerButton, float>("flashOutlineTimer");
		static readonly AccessTools.FieldRef<GoPointerButton, cakeslice.Outline> OutlineOf =
			AccessTools.FieldRefAccess<GoPointerButton, cakeslice.Outline>("outline");
		static readonly AccessTools.FieldRef<ShipItemLight, bool> IsLightOn =
			AccessTools.FieldRefAccess<ShipItemLight, bool>("on");

		static readonly List<FreezableItem> items = new List<FreezableItem>();
		static readonly Dictionary<ShipItem, FreezableItem> itemsByShipItem = new Dictionary<ShipItem, FreezableItem>();
		static bool hasFrozenItems;

		public static void Register(ShipItem item)
		{
			if (item == null || itemsByShipItem.ContainsKey(item))
				return;

			var freezable = new FreezableItem(item);
			items.Add(freezable);
			itemsByShipItem[item] = freezable;
		}

		public static void Update()
		{
			var isFreezing = PerformanceTweaks.Configuration.ModConfig.FreezeIdleShopItems.Value;
			if (!isFreezing && !hasFrozenItems)
				return;
			hasFrozenItems = false;

			for (var i = items.Count - 1; i >= 0; i--)
			{
				var entry = items[i];
				if (entry.Item == null)
				{
					items.RemoveAt(i);
					itemsByShipItem.Remove(entry.Item);
					continue;
				}

				UpdateEntry(entry, isFreezing);
				hasFrozenItems |= entry.IsFrozen;
			}
		}

		public static void Thaw(GoPointerButton button)
		{
			if (button is ShipItem shipItem && itemsByShipItem.TryGetValue(shipItem, out var entry) && entry.IsFrozen)
				entry.Thaw();
		}

		static void UpdateEntry(FreezableItem entry, bool isFreezing)
		{
			if (entry.Item.held)
				entry.LastHeldTime = Time.time;

			if (!isFreezing || !IsIdle(entry))
			{
				if (entry.IsFrozen)
					entry.Thaw();
				entry.IdleFrames = 0;
			}
			else if (!entry.IsFrozen && ++entry.IdleFrames >= IdleFramesBeforeFreezing)
			{
				entry.Freeze();
			}
		}

		static bool IsIdle(FreezableItem entry)
		{
			var item = entry.Item;
			if (item.sold || item.held || Time.time - entry.LastHeldTime < IdleSecondsAfterHolding)
				return false;

			// Being looked at, clicked on or hovered over
			if (item.IsLookedAt() || IsClicked(item) || StickyClickedBy(item) != null)
				return false;

			// A flashing or red outline means interaction is due
			if (FlashOutlineTimer(item) > 0f || item.enableRedOutline)
				return false;

			var outline = OutlineOf(item);
			if (outline != null && outline.enabled)
				return false;

			return entry.MayFreeze && !AnimatesWhileIdle(item);
		}

		static bool AnimatesWhileIdle(ShipItem item)
		{
			return item is ShipItemClock
				|| item is ShipItemTotem
				// A switched light may flicker; an unlit one stays put
				|| item is ShipItemLight light && IsLightOn(light);
		}

		static bool HasKeepUpdatingMarker(ShipItem item)
		{
			foreach (var component in item.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (component != null && component.GetType().Name == KeepUpdatingMarker)
					return true;
			}
			return false;
		}

		sealed class FreezableItem
		{
			public readonly ShipItem Item;
			public int IdleFrames;
			public float LastHeldTime = float.NegativeInfinity;

			readonly List<Behaviour> switchedOff = new List<Behaviour>();
			bool? mayFreeze;

			public FreezableItem(ShipItem item)
			{
				Item = item;
			}

			public bool IsFrozen { get; private set; }

			public bool MayFreeze
			{
				get
				{
					if (mayFreeze == null)
						mayFreeze = !HasKeepUpdatingMarker(Item);
					return mayFreeze.Value;
				}
			}

			public void Freeze()
			{
				SwitchOff(Item);
				SwitchOff(Item.itemRigidbodyC);
				SwitchOff(Item.colChecker);
				SwitchOff(Item.GetComponent<FoodState>());
				SwitchOff(Item.GetComponent<CookableFood>());
				IsFrozen = true;
			}

			public void Thaw()
			{
				foreach (var behaviour in switchedOff)
				{
					if (behaviour != null)
						behaviour.enabled = true;
				}
				switchedOff.Clear();
				IdleFrames = 0;
				IsFrozen = false;
			}

			void SwitchOff(Behaviour behaviour)
			{
				if (behaviour == null || !behaviour.enabled)
					return;
				behaviour.enabled = false;
				switchedOff.Add(behaviour);
			}
		}
	}
}
