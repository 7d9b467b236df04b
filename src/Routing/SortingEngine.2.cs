/*
 * Moves items from the local player's inventory into nearby labelled chests found around a given
 * point (the barrel) and reports totals. SortBag walks a copy of the inventory and asks
 * ContainerFinder for ranked matching chests for each eligible stack. For each chest in turn, it
 * tops up existing stacks before filling empty slots. The last player, point, category and time
 * are kept in static fields, so an ownership grant arriving within 5 seconds of a sort lets
 * ProcessPendingRetry rerun that sort once it becomes due. ProcessPendingRetry must be called
 * repeatedly from elsewhere for that rerun to happen, and CountStorable applies the same
 * eligibility and matching without moving anything.
 */
using System;
using System.Collections.Generic;
using CheckMyStuff.Classification;
using UnityEngine;

namespace CheckMyStuff.Routing
{
    /// <summary>
    /// Totals for one sort; Category is null when all categories are sorted.
    /// </summary>
    public sealed class SortingResult
    {
        public SortingResult(CheckMyStuffCategory? category) { Category = category; }
        public CheckMyStuffCategory? Category { get; }
        /// <summary>
        /// Counts single items, while StacksTouched counts stacks that lost any amount, ChestsUsed
        /// counts distinct chests that received items, and RemainingStacks counts stacks left
        /// non-empty even though a matching chest existed.
        /// </summary>
        public int ItemsMoved { get; internal set; }
        public int StacksTouched { get; internal set; }
        public int ChestsUsed { get; internal set; }
        public int EligibleStacks { get; internal set; }
        public int RemainingStacks { get; internal set; }
    }

    public static class SortingEngine
    {
        private static Player s_lastPlayer;
        private static Transform s_lastBarrel;
        private static CheckMyStuffCategory? s_lastCategory;
        /// <summary>
        /// Starts far in the past so a grant that arrives before any sort never schedules a retry.
        /// </summary>
        private static float s_lastSortTime = -999f;
        /// <summary>
        /// Negative means no retry is pending.
        /// </summary>
        private static float s_retryAt = -1f;

        static SortingEngine()
        {
            ContainerFinder.OwnershipGranted += delegate
            {
                // The owner is granted asynchronously. Retry once if that grant belongs to
                // the sort we just started, without creating a background routing loop.
                if (Time.time - s_lastSortTime <= 5f) s_retryAt = Time.time + 0.5f;
            };
        }

        internal static void ProcessPendingRetry()
        {
            if (s_retryAt < 0f || Time.time < s_retryAt) return;
            // Cleared before sorting so each due retry runs only once. The rerun updates the sort
            // time, so a grant it provokes can schedule another retry.
            s_retryAt = -1f;
            Player player = s_lastPlayer;
            Transform barrel = s_lastBarrel;
            // Skips the rerun if the player is gone or no longer local, has moved more than 50
            // units (2500 squared) from the barrel, or lacks ward access at the barrel.
            if (player == null || barrel == null || player != Player.m_localPlayer
                || (player.transform.position - barrel.position).sqrMagnitude > 2500f
                || !PrivateArea.CheckAccess(barrel.position, 0f, false, false)) return;
            SortingResult result = SortBag(player, barrel, s_lastCategory);
            if (result.ItemsMoved > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    "Stored " + result.ItemsMoved + " more item(s) into "
                    + result.ChestsUsed + " chest(s) near another player.");
            }
        }

        public static SortingResult SortCategory(Player player, Transform barrelTransform, CheckMyStuffCategory category)
        {
            return SortBag(player, barrelTransform, category);
        }

        public static SortingResult SortAll(Player player, Transform barrelTransform)
        {
            return SortBag(player, barrelTransform, null);
        }

        private static SortingResult SortBag(Player player, Transform barrelTransform, CheckMyStuffCategory? category)
        {
            SortingResult result = new SortingResult(category);
            // Retry state is recorded only when both the player and the barrel are present.
            if (player == null || barrelTransform == null) return result;
            s_lastPlayer = player;
            s_lastBarrel = barrelTransform;
            s_lastCategory = category;
            s_lastSortTime = Time.time;

            Inventory source = player.GetInventory();
            if (source == null) return result;

            // Copied because moving items changes the inventory's own list while it is being
            // walked.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(source.GetAllItems());
            HashSet<Container> usedContainers = new HashSet<Container>();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (!IsEligibleBagItem(player, source, item, out CheckMyStuffCategory actualCategory,
                    out ItemTaxonomyPath itemPath, out string legacySubcategory)) continue;
                // In a category sort, items of other categories are skipped before being counted
                // as eligible.
                if (category.HasValue && actualCategory != category.Value) continue;

                result.EligibleStacks++;
                int originalStack = item.m_stack;
                // Chests are searched around the barrel, not the player, and come back ranked by
                // label depth, then distance.
                List<Container> matches = ContainerFinder.FindMatchingForItem(
                    barrelTransform.position, actualCategory, itemPath, legacySubcategory);
                RouteThroughContainers(source, item, matches, actualCategory, itemPath,
                    legacySubcategory, usedContainers, result);
                if (item.m_stack < originalStack) result.StacksTouched++;
                // A leftover stack counts as remaining only when matching chests existed, so items
                // with no labelled chest in range do not add to it.
                if (item.m_stack > 0 && matches != null && matches.Count > 0) result.RemainingStacks++;
            }

            result.ChestsUsed = usedContainers.Count;
            return result;
        }

        public static int CountStorable(Player player, Transform barrelTransform)
        {
            if (player == null || barrelTransform == null) return 0;
            Inventory source = player.GetInventory();
            if (source == null) return 0;

            int total = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(source.GetAllItems()))
            {
                if (!IsEligibleBagItem(player, source, item, out CheckMyStuffCategory category,
                    out ItemTaxonomyPath itemPath, out string legacySubcategory)) continue;
                List<Container> containers = ContainerFinder.FindMatchingForItem(
                    barrelTransform.position, category, itemPath, legacySubcategory);
                // Adds the whole stack when any matching chest exists, without checking free space
                // in those chests.
                if (containers != null && containers.Count > 0) total += item.m_stack;
            }
            return total;
        }

        private static void RouteThroughContainers(Inventory source, ItemDrop.ItemData item,
            List<Container> containers, CheckMyStuffCategory category,
            ItemTaxonomyPath itemPath, string legacySubcategory,
            HashSet<Container> usedContainers, SortingResult result)
        {
            if (containers == null) return;

            // Tries chests in ranked order and stops once the stack is empty. A chest that fails
            // preparation, for example while awaiting ownership, is skipped and the loop goes on.
            for (int i = 0; i < containers.Count && item.m_stack > 0; i++)
            {
                Container container = containers[i];
                if (!ContainerFinder.TryPrepareForItem(container, category, itemPath, legacySubcategory)) continue;

                int moved = MoveIntoContainer(source, item, container.GetInventory());
                if (moved <= 0) continue;

                // Only chests that received at least one item are added, so the set's size becomes
                // ChestsUsed.
                usedContainers.Add(container);
                result.ItemsMoved += moved;
            }
        }

        private static bool IsEligibleBagItem(Player player, Inventory source, ItemDrop.ItemData item,
            out CheckMyStuffCategory actualCategory, out ItemTaxonomyPath itemPath, out string legacySubcategory)
        {
            // The out values get defaults first so that every early return leaves them set.
            actualCategory = CheckMyStuffCategory.Ingredients;
            itemPath = new ItemTaxonomyPath(null, null, null, null, null);
            legacySubcategory = CheckMyStuffSubcategories.AllTypes;
            if (player == null || item == null || item.m_shared == null || item.m_stack <= 0) return false;
            // The item must sit in the player's inventory at its own grid cell. The first row (y =
            // 0) and positions outside the grid are never sorted.
            if (source == null || source != player.GetInventory()
                || item.m_gridPos.y <= 0 || item.m_gridPos.y >= source.GetHeight()
                || item.m_gridPos.x < 0 || item.m_gridPos.x >= source.GetWidth()
                || source.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != item) return false;
            if (item.m_equipped || player.IsItemEquiped(item)) return false;        // worn/wielded gear
            if (item.m_shared.m_questItem) return false;                             // quest items never sorted
            if (!ItemClassifier.TryClassifyTaxonomy(item, out actualCategory, out itemPath,
                out legacySubcategory)) return false;
            return true;
        }

        private static int MoveIntoContainer(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            // A move within the same inventory, or of an empty stack, returns 0.
            if (source == null || item == null || target == null || source == target || item.m_stack <= 0) return 0;
            int before = item.m_stack;
            // Existing stacks are filled before empty slots so partial stacks get merged. Example:
            // with 30 items, a chest stack at 40 of 50 takes 10, an empty slot then takes the
            // other 20, and 30 is returned.
            FillExistingStacks(source, item, target);
            FillEmptySlots(source, item, target);
            return before - item.m_stack;
        }

        private static void FillExistingStacks(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            // Copied because MoveItemToThis can change the target's item list.
            List<ItemDrop.ItemData> targetItems = new List<ItemDrop.ItemData>(target.GetAllItems());
            for (int i = 0; i < targetItems.Count && item.m_stack > 0; i++)
            {
                ItemDrop.ItemData targetItem = targetItems[i];
                if (targetItem == null || !CanStackWithoutDataLoss(targetItem, item)
                    || targetItem.m_stack >= targetItem.m_shared.m_maxStackSize) continue;

                int free = targetItem.m_shared.m_maxStackSize - targetItem.m_stack;
                int amount = Math.Min(item.m_stack, free);
                int before = item.m_stack;
                target.MoveItemToThis(source, item, amount, targetItem.m_gridPos.x, targetItem.m_gridPos.y);
                // If a move made no progress, the scan stops instead of trying every later stack.
                if (item.m_stack >= before) break;
            }
        }

        private static void FillEmptySlots(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            int width = target.GetWidth();
            int height = target.GetHeight();

            for (int y = 0; y < height && item.m_stack > 0; y++)
            {
                for (int x = 0; x < width && item.m_stack > 0; x++)
                {
                    ItemDrop.ItemData targetItem = target.GetItemAt(x, y);
                    if (targetItem != null) continue;

                    // Each empty slot takes at most one full stack, and the rest carries on to
                    // later slots in row-major order.
                    int amount = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
                    int before = item.m_stack;
                    target.MoveItemToThis(source, item, amount, x, y);
                    // No progress means the move was refused, so the remaining slots are not
                    // tried.
                    if (item.m_stack >= before) return;
                }
            }
        }

        internal static bool CanStackWithoutDataLoss(ItemDrop.ItemData target, ItemDrop.ItemData item)
        {
            // Stacks merge only when type, prefab, quality, variant, crafter, cheat and pickup
            // flags, durability and custom data all match, so a merge never discards any of these
            // values.
            if (target == null || item == null || target.m_shared == null || item.m_shared == null
                || !target.IsSameType(item)
                || target.m_dropPrefab != item.m_dropPrefab
                || target.m_quality != item.m_quality || target.m_variant != item.m_variant
                || target.m_crafterID != item.m_crafterID || target.m_crafterName != item.m_crafterName
                || target.m_cheated != item.m_cheated || target.m_pickedUp != item.m_pickedUp
                || target.m_durability != item.m_durability
                || target.m_customData.Count != item.m_customData.Count) return false;
            // Equal counts, plus every key of item found in target with the same value, make the
            // two custom data sets identical.
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                string value;
                if (!target.m_customData.TryGetValue(pair.Key, out value) || value != pair.Value) return false;
            }
            return true;
        }
    }
}
