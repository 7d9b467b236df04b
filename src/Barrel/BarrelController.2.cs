/*
 * Tracks every enabled barrel in a static set so other code can ask whether any barrel lies within
 * SortRadius of a position. It also turns the Use input into one of two actions. A tap makes this
 * barrel Active and opens the inventory GUI; a hold of at least HoldToStoreSeconds stores the
 * local player's eligible inventory through SortingEngine.SortAll. Interact records the pending
 * barrel and the press time. Update then polls until Use and JoyUse are both released before it
 * opens the sorter. A qualifying hold clears the pending barrel, so the release afterwards does
 * nothing.
 */
using System.Collections.Generic;
using CheckMyStuff.Routing;
using UnityEngine;

namespace CheckMyStuff.Barrel
{
    /// <summary>
    /// Client-local barrel. A short tap opens the sorter; an explicit hold stores all
    /// eligible inventory.
    /// </summary>
    public sealed class BarrelController : MonoBehaviour, Hoverable, Interactable
    {
        public const float SortRadius = 50f;
        public const float UseDistance = 5f;
        private const float HoldToStoreSeconds = 0.35f;

        /// <summary>
        /// Entries are added in OnEnable and removed in OnDisable or OnDestroy; an entry that
        /// compares equal to null is a destroyed Unity object and is pruned lazily by
        /// HasSorterInRange.
        /// </summary>
        private static readonly HashSet<BarrelController> Instances = new HashSet<BarrelController>();
        /// <summary>
        /// A reusable buffer, because the HashSet cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<BarrelController> StaleInstances = new List<BarrelController>();
        /// <summary>
        /// The pending press state is static, so only one barrel across the whole scene can have a
        /// tap in progress at a time.
        /// </summary>
        private static BarrelController s_pending;
        private static float s_pressTime;
        private static bool s_holdHandled;
        private static BarrelController s_active;
        public static BarrelController Active { get { return s_active; } }

        public static bool HasSorterInRange(Vector3 position)
        {
            // Squared comparison avoids a square root: a radius of 50 gives 2500, so a barrel 40
            // units away (1600) counts as in range.
            float radiusSq = SortRadius * SortRadius;
            StaleInstances.Clear();
            foreach (BarrelController candidate in Instances)
            {
                if (candidate == null)
                {
                    StaleInstances.Add(candidate);
                    continue;
                }
                if ((candidate.transform.position - position).sqrMagnitude <= radiusSq)
                {
                    // Stale entries are pruned before the early return, but only those met before
                    // the first match.
                    RemoveStaleInstances();
                    return true;
                }
            }
            RemoveStaleInstances();
            return false;
        }

        private static void RemoveStaleInstances()
        {
            for (int i = 0; i < StaleInstances.Count; i++) Instances.Remove(StaleInstances[i]);
            StaleInstances.Clear();
        }

        private void OnEnable() { Instances.Add(this); }
        private void OnDisable()
        {
            Instances.Remove(this);
            if (ReferenceEquals(s_active, this)) s_active = null;
        }

        public string GetHoverName() { return "CheckMyStuff Barrel"; }
        public string GetHoverText()
        {
            return Localization.instance.Localize(
                "CheckMyStuff Barrel\n[<color=yellow><b>$KEY_Use</b></color>] Open sorter\n" +
                "[Hold <color=yellow><b>$KEY_Use</b></color>] Store all");
        }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (user != Player.m_localPlayer) return false;
            if (hold)
            {
                // A hold counts only if the tap started on this same barrel and has not already
                // triggered a store.
                if (!ReferenceEquals(s_pending, this) || s_holdHandled) return false;
                // With a press at 10.0 s, a hold call at 10.2 s is rejected (0.2 < 0.35), while
                // one at 10.4 s stores.
                if (Time.time - s_pressTime < HoldToStoreSeconds) return false;
                s_holdHandled = true;
                // Clearing the pending barrel stops Update from also opening the sorter when the
                // button is released.
                s_pending = null;
                StoreAllFromHold(Player.m_localPlayer);
                return true;
            }
            // A denied access check still returns true, which consumes the interaction without
            // recording a pending press.
            if (!PrivateArea.CheckAccess(base.transform.position, 0f, true, false))
                return true;
            s_pending = this;
            s_pressTime = Time.time;
            s_holdHandled = false;
            return true;
        }

        private void Update()
        {
            // The sorter opens on release and not on press, which leaves time for a hold to take
            // over.
            if (!ReferenceEquals(s_pending, this) || ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return;
            s_pending = null;
            Player player = Player.m_localPlayer;
            // The player must still be within 5 units (25 squared) when releasing.
            if (player == null || (player.transform.position - base.transform.position).sqrMagnitude > UseDistance * UseDistance)
                return;
            OpenSorter();
        }

        private void StoreAllFromHold(Player player)
        {
            // Distance and access are rechecked at store time, this time without the access flash.
            if (player == null || (player.transform.position - base.transform.position).sqrMagnitude > UseDistance * UseDistance ||
                !PrivateArea.CheckAccess(base.transform.position, 0f, false, false))
                return;
            SortingResult result = SortingEngine.SortAll(player, base.transform);
            // The "did not fit" note is added only when there were eligible stacks and some
            // remain.
            player.Message(MessageHud.MessageType.TopLeft,
                "Stored " + result.ItemsMoved + " item(s) into " + result.ChestsUsed + " chest(s)." +
                (result.EligibleStacks > 0 && result.RemainingStacks > 0
                    ? " " + result.RemainingStacks + " stack(s) did not fit (matching chests full)." : string.Empty),
                0, null);
        }

        private void OpenSorter()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                if (CheckMyStuffPlugin.Log != null) CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff barrel could not open because InventoryGui is unavailable.");
                return;
            }
            // Active is set before Show so that code reacting to the GUI can find this barrel.
            s_active = this;
            gui.Show(null, 1);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        /// <summary>Clears the active sorter barrel.</summary>
        public static void Close() { s_active = null; }
        private void OnDestroy()
        {
            Instances.Remove(this);
            // Mirrors OnDisable, so a destroyed barrel never stays registered or Active.
            if (ReferenceEquals(s_active, this)) s_active = null;
        }
    }
}
