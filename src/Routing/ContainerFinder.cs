/*
 * Keeps a process-wide list of containers registered as they wake, and answers which nearby
 * labeled chests can take a given item. FindMatchingForItem filters that list by distance, label
 * and access and ranks the hits; TryPrepareForItem then re-checks one chest and readies it for
 * writing by securing network ownership and reloading its inventory. Chests owned by another peer
 * are handed back for a later batched ownership request instead of being written, and
 * CollectOpenMatches reports matching chests that were skipped only because they are open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CheckMyStuff.Barrel;
using CheckMyStuff.Classification;
using UnityEngine;

namespace CheckMyStuff.Routing
{
    public static class ContainerFinder
    {
        /// <summary>
        /// The container's non-public Load method, found once by reflection; when it is not found,
        /// every write preparation fails.
        /// </summary>
        private static readonly MethodInfo LoadInventory = typeof(Container).GetMethod(
            "Load",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Never cleared; destroyed containers compare equal to null under Unity's overload and are
        /// pruned by Register.
        /// </summary>
        private static readonly List<Container> Snapshot = new List<Container>();
        /// <summary>
        /// Chests with these prefab names win ties in FindMatchingForItem's ranking.
        /// </summary>
        private static readonly HashSet<string> FuelBarrelPrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            "DALSALIX_LightMyFireCoalBarrel",
            "DALSALIX_LightMyFireResinBarrel",
            "DALSALIX_LightMyFireWoodBarrel"
        };

        public static void Register(Container container)
        {
            if (container == null)
            {
                return;
            }

            // Walks backward so RemoveAt does not shift unvisited entries; a container already
            // present ends the call early, which can leave some dead entries after it for a later
            // call.
            for (int i = Snapshot.Count - 1; i >= 0; i--)
            {
                if (Snapshot[i] == null)
                {
                    Snapshot.RemoveAt(i);
                }
                else if (Snapshot[i] == container)
                {
                    return;
                }
            }

            Snapshot.Add(container);
        }

        /// <summary>
        /// Returns true only when the chest is idle, the local player passes the vanilla access
        /// rules, the local peer owns its network object, and its inventory was just reloaded
        /// without the chest being opened meanwhile.
        /// </summary>
        public static bool TryPrepareForWrite(Container container, ICollection<ZNetView> askLater)
        {
            if (container == null || !ChestLabelManager.IsSupportedChest(container) || IsInUse(container))
            {
                return false;
            }

            if (!HasVanillaAccess(container))
            {
                return false;
            }

            ZNetView view = GetView(container);
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return false;
            }

            // Another peer's chest is not written; it goes into askLater so the caller can ask for
            // all such chests in one batch.
            if (!Runeskald.Shared.SharedObjects.IsMine(view))
            {
                long owner = view.GetZDO().GetOwner();
                if (owner != 0L)
                {
                    if (askLater != null)
                    {
                        askLater.Add(view);
                    }

                    return false;
                }

                // An unowned chest is claimed directly; the write goes ahead only if the view
                // already reports local ownership when this returns.
                Runeskald.Shared.SharedObjects.RequestOwnership(view, null, null, 3f);
                if (!Runeskald.Shared.SharedObjects.IsMine(view))
                {
                    return false;
                }
            }

            // Use is checked again right before and after Load, so a chest opened during the
            // ownership steps is left alone.
            if (LoadInventory == null || IsInUse(container))
            {
                return false;
            }

            LoadInventory.Invoke(container, null);
            return !IsInUse(container);
        }

        public static List<Container> FindMatchingForItem(Vector3 origin, CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory)
        {
            List<Container> matches = new List<Container>();
            for (int i = 0; i < Snapshot.Count; i++)
            {
                Container container = Snapshot[i];
                if (container == null || (container.transform.position - origin).sqrMagnitude > BarrelController.SortRadiusSq)
                {
                    continue;
                }

                ChestLabelState state;
                if (TryMatchState(container, category, itemPath, legacySubcategory, out state))
                {
                    matches.Add(container);
                }
            }

            // Depth is computed once per match so the sort comparer does not re-read chest state
            // on every comparison.
            Dictionary<Container, int> depths = new Dictionary<Container, int>();
            foreach (Container container in matches)
            {
                int depth;
                ChestLabelState state;
                if (TryReadState(container, out state) && state != null)
                {
                    // A selection below its category root ranks by how deep it sits in the
                    // taxonomy.
                    if (state.Selection != null && !ChestLabelManager.IsCategoryRoot(state.Category, state.Selection))
                    {
                        depth = state.Selection.Depth;
                    }
                    else if (state.Selection != null || state.Subcategory == "AllTypes")
                    {
                        // Whole-category labels, by selection root or by the "AllTypes"
                        // subcategory, rank lowest.
                        depth = 0;
                    }
                    else
                    {
                        // A label with no selection and a specific legacy subcategory counts as
                        // one level deep.
                        depth = 1;
                    }
                }
                else
                {
                    depth = 0;
                }

                depths[container] = depth;
            }

            // Order: deeper label first, then fuel barrel, then nearest. Example: a depth-2 chest
            // 40 units away sorts ahead of a depth-0 chest 5 units away.
            matches.Sort(delegate(Container left, Container right)
            {
                int depthComparison = depths[right].CompareTo(depths[left]);
                if (depthComparison != 0)
                {
                    return depthComparison;
                }

                // Among equal taxonomy depth, give a dedicated fuel barrel first
                // use of those fuels (falls through to closest-first otherwise).
                int fuelComparison = IsFuelBarrel(right).CompareTo(IsFuelBarrel(left));
                if (fuelComparison != 0)
                {
                    return fuelComparison;
                }

                return (left.transform.position - origin).sqrMagnitude
                    .CompareTo((right.transform.position - origin).sqrMagnitude);
            });
            return matches;
        }

        private static bool IsFuelBarrel(Container container)
        {
            return container != null
                && FuelBarrelPrefabs.Contains(Utils.GetPrefabName(container.gameObject.name));
        }

        public static bool TryPrepareForItem(Container container, CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory, ICollection<ZNetView> askLater)
        {
            ChestLabelState state;
            return TryMatchState(container, category, itemPath, legacySubcategory, out state)
                && TryPrepareForWrite(container, askLater);
        }

        /// <summary>
        /// Uses the same filter as TryMatchState but requires the chest to be in use, so it
        /// collects only matching chests skipped because someone has them open.
        /// </summary>
        public static void CollectOpenMatches(Vector3 origin, CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory, ICollection<Container> openMatches)
        {
            if (openMatches == null)
            {
                return;
            }

            for (int i = 0; i < Snapshot.Count; i++)
            {
                Container container = Snapshot[i];
                if (container == null || (container.transform.position - origin).sqrMagnitude > BarrelController.SortRadiusSq)
                {
                    continue;
                }

                ChestLabelState state;
                if (ChestLabelManager.IsSupportedChest(container)
                    && IsInUse(container)
                    && HasVanillaAccess(container)
                    && ChestLabelManager.TryRead(container, out state)
                    && state != null
                    && state.Enabled
                    && container.GetInventory() != null
                    && state.Accepts(category, itemPath, legacySubcategory))
                {
                    openMatches.Add(container);
                }
            }
        }

        /// <summary>
        /// Shared filter for FindMatchingForItem and TryPrepareForItem; the out state is null
        /// whenever the early checks fail.
        /// </summary>
        private static bool TryMatchState(Container container, CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory, out ChestLabelState state)
        {
            state = null;
            if (container == null
                || !ChestLabelManager.IsSupportedChest(container)
                || IsInUse(container)
                || !HasVanillaAccess(container)
                || !ChestLabelManager.TryRead(container, out state)
                || state == null
                || !state.Enabled
                || container.GetInventory() == null)
            {
                return false;
            }

            return state.Accepts(category, itemPath, legacySubcategory);
        }

        private static bool TryReadState(Container container, out ChestLabelState state)
        {
            if (!ChestLabelManager.TryRead(container, out state) || state == null)
            {
                // Never materializes a default: this is a read-only depth probe.
                state = new ChestLabelState(CheckMyStuffCategory.Misc, "AllTypes", false, (ItemTaxonomyPath)null);
                // The fallback state is never read by FindMatchingForItem, which gives an
                // unreadable chest depth 0 from the false return.
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null container counts as in use so every caller skips it. Both the local open flag and
        /// the networked in-use value are checked, so a chest open on another peer also counts.
        /// </summary>
        private static bool IsInUse(Container container)
        {
            if (container == null)
            {
                return true;
            }

            if (container.IsInUse())
            {
                return true;
            }

            ZNetView view = GetView(container);
            return view != null && view.IsValid() && view.GetZDO() != null
                && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;
        }

        private static bool HasVanillaAccess(Container container)
        {
            if (container == null)
            {
                return false;
            }

            Vector3 position = container.transform.position;
            // Guard-stone protected chests are refused when the local player has no access at the
            // chest's position.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(position, 0f, false, false))
            {
                return false;
            }

            if (container.m_privacy == Container.PrivacySetting.Public)
            {
                return true;
            }

            // A private chest is open only to the player whose ID matches the piece's creator.
            if (container.m_privacy == Container.PrivacySetting.Private)
            {
                Piece piece = container.GetComponent<Piece>();
                return piece != null && Game.instance != null
                    && Game.instance.GetPlayerProfile() != null
                    && piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
            }

            // Any other privacy setting is refused.
            return false;
        }

        /// <summary>
        /// When a root object override is set, the network view lives on that object rather than on
        /// the container.
        /// </summary>
        private static ZNetView GetView(Container container)
        {
            if (container == null)
            {
                return null;
            }

            return container.m_rootObjectOverride
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }
    }
}
