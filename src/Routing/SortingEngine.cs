/*
 * Moves stacks from the local player's main bag rows into labeled chests within range of a barrel.
 * SortBag walks a copy of the bag, classifies each eligible stack, asks ContainerFinder for ranked
 * chests and fills them in order, first topping up matching stacks and then empty slots, while
 * SortingResult tallies the outcome. Chests owned by another peer are gathered during the pass and
 * requested in one batch afterward; when that batch answers, OnChestsAnswered runs the same sort
 * once more as a retry that asks for nothing further. CountStorable uses the same eligibility and
 * matching without moving anything.
 */
using System;
using System.Collections.Generic;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using Runeskald.Pure;
using Runeskald.Shared;
using UnityEngine;

namespace CheckMyStuff.Routing
{
    /// <summary>
    /// Category is null for a sort of every category.
    /// </summary>
    public sealed class SortingResult
    {
        public SortingResult(CheckMyStuffCategory? category)
        {
            Category = category;
        }

        public CheckMyStuffCategory? Category { get; }
        public int ItemsMoved { get; internal set; }
        public int StacksTouched { get; internal set; }
        public int ChestsUsed { get; internal set; }
        public int EligibleStacks { get; internal set; }
        public int RemainingStacks { get; internal set; }
        public int AskedChests { get; internal set; }
        public int OpenChests { get; internal set; }

        /// <summary>
        /// Each sentence starts with a space so the note can be appended straight onto another
        /// message; with no asked or open chests it is empty.
        /// </summary>
        public string MultiplayerNote()
        {
            string note = string.Empty;
            if (AskedChests > 0)
            {
                note += " Asking " + AskedChests + " chest(s) near another player.";
            }

            if (OpenChests > 0)
            {
                note += " " + OpenChests + " matching chest(s) are open by another player; their items stayed in your bag.";
            }

            return note;
        }
    }

    public static class SortingEngine
    {
        /// <summary>
        /// Runs when the batched ownership request answers, possibly frames later, so the player
        /// and barrel are checked again before anything moves.
        /// </summary>
        private static void OnChestsAnswered(Player player, Transform barrel, CheckMyStuffCategory? category, OwnershipBatchResult answer)
        {
            // The player must still be within the sort radius of the barrel and still have
            // guard-stone access there.
            if (answer == null || player == null || barrel == null || player != Player.m_localPlayer
                || (player.transform.position - barrel.position).sqrMagnitude > BarrelController.SortRadiusSq
                || !PrivateArea.CheckAccess(barrel.position, 0f, false, false))
            {
                return;
            }

            // Refusals are grouped by reason in ordinal order, for example "Timeout 2, Denied 1"
            // becomes "Denied 1, Timeout 2".
            if (answer.Refused.Count > 0 && CheckMyStuffPlugin.Log != null)
            {
                SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<ZNetView, OwnershipResult> refused in answer.Refused)
                {
                    string reason = refused.Value.ToString();
                    int count;
                    counts.TryGetValue(reason, out count);
                    counts[reason] = count + 1;
                }

                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, int> count in counts)
                {
                    parts.Add(count.Key + " " + count.Value);
                }

                CheckMyStuffPlugin.Log.LogWarning(
                    "Barrel sort: " + answer.Refused.Count
                    + " chest(s) near another player were not handed over ("
                    + string.Join(", ", parts.ToArray())
                    + "); their items stayed in the bag.");
            }

            if (answer.Granted.Count == 0)
            {
                return;
            }

            // The retry passes isRetry so it neither asks for more chests nor counts open ones,
            // which keeps this from looping.
            SortingResult result = SortBag(player, barrel, category, true);
            if (result.ItemsMoved > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    "Stored " + result.ItemsMoved + " more item(s) into " + result.ChestsUsed + " chest(s) near another player.");
            }
        }

        public static SortingResult SortCategory(Player player, Transform barrelTransform, CheckMyStuffCategory category)
        {
            return SortBag(player, barrelTransform, category, false);
        }

        public static SortingResult SortAll(Player player, Transform barrelTransform)
        {
            return SortBag(player, barrelTransform, null, false);
        }

        /// <summary>
        /// isRetry switches off both multiplayer side lists; everything else runs the same on the
        /// first pass and on a retry.
        /// </summary>
        private static SortingResult SortBag(Player player, Transform barrelTransform, CheckMyStuffCategory? category, bool isRetry)
        {
            SortingResult result = new SortingResult(category);
            if (player == null || barrelTransform == null)
            {
                return result;
            }

            HashSet<ZNetView> askLater = isRetry ? null : new HashSet<ZNetView>();
            HashSet<Container> openByOthers = isRetry ? null : new HashSet<Container>();
            Inventory bag = player.GetInventory();
            if (bag == null)
            {
                return result;
            }

            // Copied because moving stacks changes the bag's own item list while it is being
            // walked.
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(bag.GetAllItems());
            HashSet<Container> usedContainers = new HashSet<Container>();
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDrop.ItemData item = snapshot[i];
                ItemTaxonomyPath itemPath;
                string itemLabel;
                CheckMyStuffCategory actualCategory;
                // A category filter skips stacks of other categories before they are counted as
                // eligible.
                if (!IsEligibleBagItem(player, bag, item, out actualCategory, out itemPath, out itemLabel)
                    || (category.HasValue && actualCategory != category.Value))
                {
                    continue;
                }

                result.EligibleStacks++;
                int beforeStack = item.m_stack;
                List<Container> containers = ContainerFinder.FindMatchingForItem(barrelTransform.position, actualCategory, itemPath, itemLabel);
                RouteThroughContainers(bag, item, containers, actualCategory, itemPath, itemLabel, usedContainers, askLater, result);
                // A stack counts as touched if any part of it moved, even when some remains.
                if (item.m_stack < beforeStack)
                {
                    result.StacksTouched++;
                }

                // Only leftovers that had at least one matching chest count as remaining; stacks
                // with no matching chest are not counted.
                if (item.m_stack > 0 && containers != null && containers.Count > 0)
                {
                    result.RemainingStacks++;
                }

                // Chests found open here are a set, so one chest matched by several stacks counts
                // once.
                if (item.m_stack > 0 && openByOthers != null)
                {
                    ContainerFinder.CollectOpenMatches(barrelTransform.position, actualCategory, itemPath, itemLabel, openByOthers);
                }
            }

            result.ChestsUsed = usedContainers.Count;
            result.OpenChests = openByOthers == null ? 0 : openByOthers.Count;
            result.AskedChests = askLater == null ? 0 : askLater.Count;
            // All chests owned by other peers are requested together once the pass ends; the
            // locals capture this call's arguments for the callback.
            if (askLater != null && askLater.Count > 0)
            {
                Player askingPlayer = player;
                Transform askingBarrel = barrelTransform;
                CheckMyStuffCategory? askingCategory = category;
                SharedObjects.RequestOwnershipAll(new List<ZNetView>(askLater), delegate(OwnershipBatchResult answer)
                {
                    OnChestsAnswered(askingPlayer, askingBarrel, askingCategory, answer);
                }, 3f);
            }

            return result;
        }

        /// <summary>
        /// Sums whole stack sizes of eligible items that have any matching chest; free space in
        /// those chests is not checked.
        /// </summary>
        public static int CountStorable(Player player, Transform barrelTransform)
        {
            if (player == null || barrelTransform == null)
            {
                return 0;
            }

            Inventory bag = player.GetInventory();
            if (bag == null)
            {
                return 0;
            }

            int count = 0;
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(bag.GetAllItems());
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDrop.ItemData item = snapshot[i];
                ItemTaxonomyPath itemPath;
                string itemLabel;
                CheckMyStuffCategory category;
                if (IsEligibleBagItem(player, bag, item, out category, out itemPath, out itemLabel))
                {
                    List<Container> containers = ContainerFinder.FindMatchingForItem(barrelTransform.position, category, itemPath, itemLabel);
                    if (containers != null && containers.Count > 0)
                    {
                        count += item.m_stack;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Tries chests in ranked order until the stack is empty; each chest is checked and readied
        /// just before writing, and another peer's chest is added to askLater instead.
        /// </summary>
        private static void RouteThroughContainers(Inventory source, ItemDrop.ItemData item, List<Container> containers, CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory, HashSet<Container> usedContainers, ICollection<ZNetView> askLater, SortingResult result)
        {
            if (containers == null)
            {
                return;
            }

            for (int i = 0; i < containers.Count && item.m_stack > 0; i++)
            {
                Container container = containers[i];
                if (!ContainerFinder.TryPrepareForItem(container, category, itemPath, legacySubcategory, askLater))
                {
                    continue;
                }

                int moved = MoveIntoContainer(source, item, container.GetInventory());
                if (moved > 0)
                {
                    usedContainers.Add(container);
                    result.ItemsMoved += moved;
                }
            }
        }

        /// <summary>
        /// The out values get defaults first so they are set on every early false return.
        /// </summary>
        private static bool IsEligibleBagItem(Player player, Inventory source, ItemDrop.ItemData item, out CheckMyStuffCategory actualCategory, out ItemTaxonomyPath itemPath, out string legacySubcategory)
        {
            actualCategory = CheckMyStuffCategory.Ingredients;
            itemPath = new ItemTaxonomyPath(null, null, null, null, null);
            legacySubcategory = "AllTypes";
            if (player == null || item == null || item.m_shared == null || item.m_stack <= 0)
            {
                return false;
            }

            // Never sort another inventory or a hotbar slot, and never move equipment
            // or quest items out from under their vanilla ownership rules.
            if (source == null || source != player.GetInventory() || item.m_gridPos.y <= 0
                || item.m_gridPos.y >= source.GetHeight() || item.m_gridPos.x < 0
                || item.m_gridPos.x >= source.GetWidth()
                || source.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != item)
            {
                // Also rejected when the slot at the item's grid position holds a different
                // object.
                return false;
            }

            // Equipped items and quest items are never moved.
            if (item.m_equipped || player.IsItemEquiped(item) || item.m_shared.m_questItem)
            {
                return false;
            }

            return ItemClassifier.TryClassifyTaxonomy(item, out actualCategory, out itemPath, out legacySubcategory);
        }

        /// <summary>
        /// Returns how many units left the bag; zero for a missing inventory, a move into the bag
        /// itself or an empty stack.
        /// </summary>
        private static int MoveIntoContainer(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            if (source == null || item == null || target == null || source == target || item.m_stack <= 0)
            {
                return 0;
            }

            // Existing stacks come first so partial stacks in the chest fill up before new slots
            // are used.
            int beforeStack = item.m_stack;
            FillExistingStacks(source, item, target);
            FillEmptySlots(source, item, target);
            return beforeStack - item.m_stack;
        }

        /// <summary>
        /// Example: max stack 50, chest stack 45, bag stack 12: 5 move here, and the remaining 7 go
        /// to an empty slot in FillEmptySlots.
        /// </summary>
        private static void FillExistingStacks(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            // Copied because MoveItemToThis can change the target's item list.
            List<ItemDrop.ItemData> targetItems = new List<ItemDrop.ItemData>(target.GetAllItems());
            for (int i = 0; i < targetItems.Count && item.m_stack > 0; i++)
            {
                ItemDrop.ItemData targetItem = targetItems[i];
                if (targetItem == null || !CanStackWithoutDataLoss(targetItem, item) || targetItem.m_stack >= targetItem.m_shared.m_maxStackSize)
                {
                    continue;
                }

                int space = targetItem.m_shared.m_maxStackSize - targetItem.m_stack;
                int amount = Math.Min(item.m_stack, space);
                int before = item.m_stack;
                target.MoveItemToThis(source, item, amount, targetItem.m_gridPos.x, targetItem.m_gridPos.y);
                // A move that moves nothing ends the pass, since later tries would fail the same
                // way.
                if (item.m_stack >= before)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Scans the chest row by row, left to right, placing up to one full stack per empty slot.
        /// </summary>
        private static void FillEmptySlots(Inventory source, ItemDrop.ItemData item, Inventory target)
        {
            int width = target.GetWidth();
            int height = target.GetHeight();
            for (int y = 0; y < height && item.m_stack > 0; y++)
            {
                for (int x = 0; x < width && item.m_stack > 0; x++)
                {
                    if (target.GetItemAt(x, y) != null)
                    {
                        continue;
                    }

                    int amount = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
                    int before = item.m_stack;
                    target.MoveItemToThis(source, item, amount, x, y);
                    // A failed move into an empty slot ends the scan.
                    if (item.m_stack >= before)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// True only when every listed field matches and both custom-data tables hold the same
        /// key/value pairs, so merging cannot drop durability, crafter or custom data.
        /// </summary>
        internal static bool CanStackWithoutDataLoss(ItemDrop.ItemData target, ItemDrop.ItemData item)
        {
            if (target == null || item == null || target.m_shared == null || item.m_shared == null
                || !target.IsSameType(item)
                || target.m_dropPrefab != item.m_dropPrefab
                || target.m_quality != item.m_quality
                || target.m_variant != item.m_variant
                || target.m_crafterID != item.m_crafterID
                || target.m_crafterName != item.m_crafterName
                || target.m_cheated != item.m_cheated
                || target.m_pickedUp != item.m_pickedUp
                || target.m_durability != item.m_durability
                || target.m_customData.Count != item.m_customData.Count)
            {
                return false;
            }

            // Equal counts plus every item key found with the same value means the two tables hold
            // exactly the same pairs.
            foreach (KeyValuePair<string, string> data in item.m_customData)
            {
                string value;
                if (!target.m_customData.TryGetValue(data.Key, out value) || value != data.Value)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
