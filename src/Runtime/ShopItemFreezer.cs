/*
 * Tracks registered shop items and, on each Update, disables the behaviours of those that stay
 * idle (not sold, held, hovered, clicked, outlined or animating), and re-enables them as soon as
 * any of that changes. Each FreezableItem remembers exactly which behaviours it switched off, so
 * thawing restores only those. When the feature is off, Update keeps running until no item is
 * frozen, thawing each one. Thaw and ThawAll restore items from outside the update loop.
 */
using cakeslice;
using HarmonyLib;
using PerformanceTweaks.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    /// <summary>
    /// Freezes shop items only after the same scene has spent two whole
    /// rendered frames unused. The displayed game objects stay active, and
    /// the first changed frame restores every paused behavior.
    /// </summary>
    static class ShopItemFreezer
    {
        /// <summary>
        /// These read private fields of GoPointerButton, which ShipItem instances are passed as.
        /// </summary>
        static readonly AccessTools.FieldRef<GoPointerButton, bool>
            IsClicked = AccessTools.FieldRefAccess<
                GoPointerButton, bool>("isClicked");
        static readonly AccessTools.FieldRef<GoPointerButton, GoPointer>
            StickyClickedBy = AccessTools.FieldRefAccess<
                GoPointerButton, GoPointer>("stickyClickedBy");
        static readonly AccessTools.FieldRef<GoPointerButton, float>
            FlashOutlineTimer = AccessTools.FieldRefAccess<
                GoPointerButton, float>("flashOutlineTimer");
        static readonly AccessTools.FieldRef<GoPointerButton, Outline>
            OutlineOf = AccessTools.FieldRefAccess<
                GoPointerButton, Outline>("outline");
        static readonly AccessTools.FieldRef<ShipItemLight, bool>
            IsLightOn = AccessTools.FieldRefAccess<ShipItemLight, bool>("on");

        const string KeepUpdatingMarker = "KeepUpdatingInShop";
        const int IdleFramesBeforeFreezing = 2;
        const float IdleSecondsAfterHolding = 1f;

        sealed class FreezableItem
        {
            public readonly ShipItem Item;
            /// <summary>
            /// Cached result of the marker scan; null until MayFreeze is first read.
            /// </summary>
            bool? mayFreeze;
            int idleSinceFrame = NotIdle;
            float idleSinceFixedTime;
            public float LastHeldTime = float.NegativeInfinity;
            readonly List<Behaviour> switchedOff = new List<Behaviour>();

            public FreezableItem(ShipItem item)
            {
                Item = item;
            }

            public bool IsFrozen { get; private set; }

            public bool MayFreeze
            {
                get
                {
                    if (!mayFreeze.HasValue)
                        mayFreeze = !HasKeepUpdatingMarker(Item);
                    return mayFreeze.Value;
                }
            }

            /// <summary>
            /// Only behaviours that were enabled are switched off and recorded, so a component the
            /// game had already disabled stays disabled after Thaw.
            /// </summary>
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
                // The null check skips behaviours destroyed while frozen.
                foreach (var behaviour in switchedOff)
                    if (behaviour != null) behaviour.enabled = true;
                switchedOff.Clear();
                // Thawing also restarts idle counting, so a thawed item must idle again before it
                // refreezes.
                MarkBusy();
                IsFrozen = false;
            }

            public void MarkBusy()
            {
                idleSinceFrame = NotIdle;
            }

            /// <summary>True only on a rendered frame later than the one seen
            /// when this item was last changed.</summary>
            public bool HasIdledLongEnough()
            {
                // The first idle call only records the frame and fixed time. Example: first idle
                // seen at frame 100; frames 101 and 102 return false, and frame 103 returns true
                // provided a physics step has advanced fixedTime since frame 100.
                if (idleSinceFrame == NotIdle)
                {
                    idleSinceFrame = Time.frameCount;
                    idleSinceFixedTime = Time.fixedTime;
                    return false;
                }
                return Time.frameCount - idleSinceFrame > IdleFramesBeforeFreezing
                       && Time.fixedTime > idleSinceFixedTime;
            }

            void SwitchOff(Behaviour behaviour)
            {
                if (behaviour == null || !behaviour.enabled) return;
                behaviour.enabled = false;
                switchedOff.Add(behaviour);
            }
        }

        /// <summary>
        /// Sentinel meaning no idle stretch has started; frame counts are never negative.
        /// </summary>
        const int NotIdle = -1;

        static readonly List<FreezableItem> items = new List<FreezableItem>();
        static readonly Dictionary<ShipItem, FreezableItem> itemsByShipItem =
            new Dictionary<ShipItem, FreezableItem>();
        /// <summary>
        /// Lets Update return early when the feature is off and nothing is frozen; recomputed on
        /// each full pass.
        /// </summary>
        static bool hasFrozenItems;

        public static void Register(ShipItem item)
        {
            // Registering the same item twice keeps the first entry.
            if (item == null || itemsByShipItem.ContainsKey(item)) return;
            var entry = new FreezableItem(item);
            items.Add(entry);
            itemsByShipItem[item] = entry;
        }

        public static void Update()
        {
            bool isFreezing = ModConfig.FreezeIdleShopItems.Value;
            if (!isFreezing && !hasFrozenItems) return;

            hasFrozenItems = false;
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var entry = items[i];
                // Unity's overloaded null test is true for destroyed items; their entry is removed
                // from both collections.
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

        /// <summary>Restore an item even while this feature is off.</summary>
        public static void Thaw(GoPointerButton button)
        {
            // Buttons that are not ShipItems, and items never registered or not frozen, are
            // ignored.
            var item = button as ShipItem;
            if (item != null && itemsByShipItem.TryGetValue(item, out var entry)
                && entry.IsFrozen)
            {
                entry.Thaw();
            }
        }

        public static void ThawAll()
        {
            foreach (var entry in items)
                if (entry.IsFrozen) entry.Thaw();
            hasFrozenItems = false;
        }

        static void UpdateEntry(FreezableItem entry, bool isFreezing)
        {
            // Recorded on every pass so IsIdle can wait a second after the item is put down.
            if (entry.Item.held) entry.LastHeldTime = Time.time;
            // Inactive unfrozen items never freeze; marking them busy restarts the idle count once
            // they reappear.
            if (!entry.IsFrozen && !entry.Item.gameObject.activeInHierarchy)
            {
                entry.MarkBusy();
                return;
            }
            // With the feature off, every frozen item is thawed here.
            if (!isFreezing || !IsIdle(entry))
            {
                if (entry.IsFrozen) entry.Thaw();
                entry.MarkBusy();
                return;
            }
            if (!entry.IsFrozen && entry.HasIdledLongEnough())
                entry.Freeze();
        }

        static bool IsIdle(FreezableItem entry)
        {
            var item = entry.Item;
            // An item held until time 10 counts as busy until time 11.
            if (item.sold || item.held
                || Time.time - entry.LastHeldTime < IdleSecondsAfterHolding)
            {
                return false;
            }
            if (item.IsLookedAt() || IsClicked(item) || StickyClickedBy(item) != null)
                return false;
            if (FlashOutlineTimer(item) > 0f || item.enableRedOutline)
                return false;
            var outline = OutlineOf(item);
            if (outline != null && outline.enabled) return false;
            return entry.MayFreeze && !AnimatesWhileIdle(item);
        }

        static bool AnimatesWhileIdle(ShipItem item)
        {
            // Clocks, totems and switched-on lights are never frozen.
            return item is ShipItemClock || item is ShipItemTotem
                   || item is ShipItemLight light && IsLightOn(light);
        }

        /// <summary>Checks for the marker by name so this optional tweak
        /// does not depend on a third-party mod being installed.</summary>
        static bool HasKeepUpdatingMarker(ShipItem item)
        {
            // Includes inactive children; the scan runs once per item because MayFreeze caches its
            // result.
            foreach (var behaviour in item.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name == KeepUpdatingMarker)
                    return true;
            }
            return false;
        }
    }
}
