/*
 * Keeps a list of registered containers, finds the ones near a point whose label accepts a given
 * item, ranks them, and gets a chosen chest ready for writing. Register adds a container once and
 * hooks two RPCs on its network view. When another client owns a chest, TryPrepareForWrite asks
 * that owner through the request RPC. The owner hands over the ZDO only if the chest is idle, and
 * its reply raises OwnershipGranted on the asking client. Matching and preparing each recheck the
 * label, use state and access, because a chest can change between the search and the write.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CheckMyStuff.Classification;
using UnityEngine;

namespace CheckMyStuff.Routing
{
    // Keep a live snapshot of containers registered on Awake so matching queries
    // do not rescan the whole scene for every item.
    public static class ContainerFinder
    {
        /// <summary>
        /// Handlers are registered and invoked under these names, so every client must use the same
        /// strings.
        /// </summary>
        private const string RequestOwnerRpc = "CheckMyStuff_RequestOwner";
        private const string OwnerReplyRpc = "CheckMyStuff_OwnerReply";
        /// <summary>
        /// Seconds that must pass before the same chest is asked for ownership again.
        /// </summary>
        private const float OwnerRequestCooldown = 3f;

        /// <summary>
        /// Container's non-public instance Load method, looked up once. If no such method exists it
        /// stays null, and TryPrepareForWrite then always returns false.
        /// </summary>
        private static readonly MethodInfo LoadInventory = typeof(Container).GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly List<Container> Snapshot = new List<Container>();
        /// <summary>
        /// Views that already carry both RPC handlers, so each view is hooked at most once, even
        /// when a container is registered again or views are shared.
        /// </summary>
        private static readonly HashSet<ZNetView> RpcViews = new HashSet<ZNetView>();
        /// <summary>
        /// Last ownership request per chest ZDO, stored as Time.time seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> OwnerRequests = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Raised on the requesting client when a chest owner replies that ownership was handed
        /// over.
        /// </summary>
        public static event Action OwnershipGranted;

        public static void Register(Container container)
        {
            if (container == null) return;
            // Walks backwards so RemoveAt does not skip entries. Destroyed containers compare
            // equal to null under Unity and are pruned here, and a container already in the list
            // ends the call without being added twice.
            for (int i = Snapshot.Count - 1; i >= 0; i--)
            {
                if (Snapshot[i] == null) Snapshot.RemoveAt(i);
                else if (Snapshot[i] == container) return;
            }

            Snapshot.Add(container);
            RegisterOwnershipRpcs(container);
        }

        private static void RegisterOwnershipRpcs(Container container)
        {
            ZNetView view = GetView(container);
            if (view == null) return;
            // Destroyed views are pruned only once the set holds more than 256 entries, so that
            // cost is not paid on every registration.
            if (RpcViews.Count > 256) RpcViews.RemoveWhere(v => v == null);
            if (!RpcViews.Add(view)) return;

            // The closure captures this container and view, so a grant acts on the chest whose
            // view received the request.
            view.Register(RequestOwnerRpc, (long sender) => RPC_RequestOwner(container, view, sender));
            view.Register<bool>(OwnerReplyRpc, (long sender, bool granted) => RPC_OwnerReply(granted));
        }

        private static void RPC_RequestOwner(Container container, ZNetView view, long sender)
        {
            // Only the current owner may hand the ZDO on; any other receiver ignores the request
            // and sends no reply.
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return;
            // A chest that is open or flagged in use is refused, and the asker still gets a false
            // reply.
            bool granted = container != null && !IsInUse(container);
            if (granted) view.GetZDO().SetOwner(sender);
            view.InvokeRPC(sender, OwnerReplyRpc, granted);
        }

        private static void RPC_OwnerReply(bool granted)
        {
            if (granted && OwnershipGranted != null) OwnershipGranted();
        }

        private static void RequestOwnership(ZNetView view)
        {
            ZDOID id = view.GetZDO().m_uid;
            float last;
            // Example: after a request at 10.0 s, calls at 11 s and 12.9 s are dropped and a call
            // at 13.0 s goes out.
            if (OwnerRequests.TryGetValue(id, out last) && Time.time - last < OwnerRequestCooldown) return;
            OwnerRequests[id] = Time.time;
            view.InvokeRPC(RequestOwnerRpc);
        }

        public static bool TryPrepareForWrite(Container container)
        {
            // The chest must be supported, idle, and reachable under the game's own ward and
            // privacy rules before ownership is touched.
            if (container == null || !ChestLabelManager.IsSupportedChest(container) || IsInUse(container)) return false;
            if (!HasVanillaAccess(container)) return false;
            ZNetView view = GetView(container);
            if (view == null || !view.IsValid() || view.GetZDO() == null) return false;
            if (!view.IsOwner())
            {
                long owner = view.GetZDO().GetOwner();
                // An owner id of 0 means nobody holds the ZDO, so it is claimed locally. Otherwise
                // ownership is requested and this attempt fails; a later OwnershipGranted lets the
                // caller try again.
                if (owner != 0L)
                {
                    RequestOwnership(view);
                    return false;
                }
                view.ClaimOwnership();
            }
            // Ownership and use are rechecked after claiming. The reflected Load is then invoked
            // before the caller writes to the inventory, and use is checked once more afterwards.
            if (!view.IsOwner() || LoadInventory == null || IsInUse(container)) return false;
            LoadInventory.Invoke(container, null);
            return !IsInUse(container);
        }

        public static List<Container> FindMatchingForItem(Vector3 origin,
            CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory)
        {
            List<Container> matches = new List<Container>();
            // 2500 is 50 squared, so only containers within 50 units of origin are considered.
            float radiusSqr = 2500f; // squared compare: no sqrt/pow per container

            for (int i = 0; i < Snapshot.Count; i++)
            {
                Container container = Snapshot[i];
                if (container == null) continue;
                if ((container.transform.position - origin).sqrMagnitude > radiusSqr) continue;
                ChestLabelState ignored;
                if (TryMatchState(container, category, itemPath, legacySubcategory, out ignored)) matches.Add(container);
            }

            // Specific labels beat broad labels; ties go to the nearest chest.
            Dictionary<Container, int> depths = new Dictionary<Container, int>();
            foreach (Container container in matches)
            {
                // Depth ranks a label. A non-root selection uses its own Depth, a label with no
                // selection but a specific subcategory counts as 1, and a category-wide or
                // unreadable label counts as 0.
                depths[container] = TryReadState(container, out ChestLabelState state) && state != null
                    ? state.Selection != null && !ChestLabelManager.IsCategoryRoot(state.Category, state.Selection)
                        ? state.Selection.Depth
                        : state.Selection == null && state.Subcategory != CheckMyStuffSubcategories.AllTypes ? 1 : 0
                    : 0;
            }
            // Sorts by descending depth, then by ascending squared distance. For example, a
            // depth-2 chest 40 units away comes before a depth-0 chest 5 units away.
            matches.Sort((Container left, Container right) =>
            {
                int depth = depths[right].CompareTo(depths[left]);
                if (depth != 0) return depth;
                Vector3 leftDelta = left.transform.position - origin;
                Vector3 rightDelta = right.transform.position - origin;
                return leftDelta.sqrMagnitude.CompareTo(rightDelta.sqrMagnitude);
            });

            return matches;
        }

        public static bool TryPrepareForItem(Container container,
            CheckMyStuffCategory category, ItemTaxonomyPath itemPath, string legacySubcategory)
        {
            // The label match is checked again just before writing, because the chest's state may
            // have changed since FindMatchingForItem ran.
            return TryMatchState(container, category, itemPath, legacySubcategory, out ChestLabelState ignored)
                && TryPrepareForWrite(container);
        }

        private static bool TryMatchState(Container container, CheckMyStuffCategory category,
            ItemTaxonomyPath itemPath, string legacySubcategory, out ChestLabelState state)
        {
            state = null;
            // A failing check, such as a disabled label or a missing inventory, rejects the
            // container before its label is asked to accept the item.
            if (container == null || !ChestLabelManager.IsSupportedChest(container) || IsInUse(container)
                || !HasVanillaAccess(container) || !ChestLabelManager.TryRead(container, out state)
                || state == null || !state.Enabled || container.GetInventory() == null) return false;
            return state.Accepts(category, itemPath, legacySubcategory);
        }

        private static bool TryReadState(Container container, out ChestLabelState state)
        {
            if (!ChestLabelManager.TryRead(container, out state) || state == null)
            {
                // Falls back to a disabled Misc label covering all subcategories, so callers
                // always receive a non-null state.
                state = new ChestLabelState(CheckMyStuffCategory.Misc, CheckMyStuffSubcategories.AllTypes, false);
                return false;
            }
            return true;
        }

        private static bool IsInUse(Container container)
        {
            // A null container counts as in use, so every caller rejects it. Besides the local
            // flag, the shared ZDO in-use value catches chests opened by another client.
            if (container == null || container.IsInUse()) return true;
            ZNetView view = GetView(container);
            return view != null && view.IsValid() && view.GetZDO() != null
                && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;
        }

        private static bool HasVanillaAccess(Container container)
        {
            if (container == null) return false;
            // The ward check comes first. After it, Public is open to everyone, Private only to
            // the piece's creator as matched against the local profile id, and any other privacy
            // setting is refused.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                return false;
            if (container.m_privacy == Container.PrivacySetting.Public) return true;
            if (container.m_privacy != Container.PrivacySetting.Private) return false;
            Piece piece = container.GetComponent<Piece>();
            if (piece == null || Game.instance == null || Game.instance.GetPlayerProfile() == null) return false;
            return piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
        }

        private static ZNetView GetView(Container container)
        {
            if (container == null) return null;
            // The network view sits on the root override object when one is set, and otherwise on
            // the container itself.
            return container.m_rootObjectOverride
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }
    }
}
