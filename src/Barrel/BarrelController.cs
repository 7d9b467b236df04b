/*
 * Lets the local player use a placed barrel in two ways: a press and release opens the inventory
 * screen with this barrel as the active sorter, and holding use past a short threshold stores
 * eligible carried items into nearby chests through SortingEngine and reports the counts. Static
 * fields shared by all barrels record the pending press, its time and whether the hold already
 * fired, so only one barrel can wait for a release at a time. Interact records the press, and
 * Update opens the menu once both use buttons are up. A hold that fires clears the pending press,
 * so the later release opens nothing.
 */
using UnityEngine;
using CheckMyStuff.Routing;
using System.Collections.Generic;

namespace CheckMyStuff.Barrel;

public sealed class BarrelController : MonoBehaviour, Hoverable, Interactable {
    public static BarrelController Active { get { return s_active; } }
    public const float SortRadius = 50f, UseDistance = 5f;
    /// <summary>The sort radius squared, compared against sqrMagnitude to avoid square roots.</summary>
    public const float SortRadiusSq = SortRadius * SortRadius;
    private const float HoldToStoreSeconds = 0.35f;
    /// <summary>
    /// Barrels that are enabled, added in OnEnable and removed on disable or destroy; destroyed
    /// objects compare equal to null and are pruned lazily by HasSorterInRange.
    /// </summary>
    private static readonly HashSet<BarrelController> Instances = new HashSet<BarrelController>();
    /// <summary>
    /// Reused buffer that collects dead entries so the set is never modified while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<BarrelController> StaleInstances = new List<BarrelController>();
    private static BarrelController s_pending;
    private static float s_pressTime;
    private static bool s_holdHandled;
    private static BarrelController s_active;

    /// <summary>
    /// Compares squared distances to avoid square roots; for example, a barrel 40 units away gives
    /// 1600, which is within 2500, so the method returns true.
    /// </summary>
    public static bool HasSorterInRange(Vector3 position) {
        StaleInstances.Clear();
        foreach (BarrelController barrel in Instances) {
            if (barrel == null) { StaleInstances.Add(barrel); continue; }
            if ((barrel.transform.position - position).sqrMagnitude > SortRadiusSq) continue;

            // Dead entries found before the first match are pruned even on this early return.
            RemoveStaleInstances();
            return true;
        }

        RemoveStaleInstances();
        return false;
    }

    private static void RemoveStaleInstances() {
        for (int i = 0; i < StaleInstances.Count; i++) Instances.Remove(StaleInstances[i]);
        StaleInstances.Clear();
    }

    private void OnEnable() { Instances.Add(this); }

    private void OnDisable() {
        Instances.Remove(this);
        if (s_active == this) s_active = null;
    }

    public string GetHoverName() { return "CheckMyStuff Barrel"; }

    public string GetHoverText() {
        return Localization.instance.Localize(
            "CheckMyStuff Barrel\n[<color=yellow><b>$KEY_Use</b></color>] Open sorter\n[Hold <color=yellow><b>$KEY_Use</b></color>] Store all");
    }

    public float GetHoverOffset() { return 0.0f; }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (user != Player.m_localPlayer) return false;
        if (hold) {
            // A hold fires only for the barrel that received the press, only once per press, and
            // only after at least 0.35 seconds; otherwise it returns false and leaves the pending
            // press in place.
            if (s_pending != this || s_holdHandled || Time.time - s_pressTime < HoldToStoreSeconds) return false;
            s_holdHandled = true;
            s_pending = null;
            StoreAllFromHold(Player.m_localPlayer);
            return true;
        }
        // Respect build protection at press.
        if (!PrivateArea.CheckAccess(transform.position, 0.0f, true, false)) return true;
        // Defer the menu until button release.
        s_pending = this; s_pressTime = Time.time; s_holdHandled = false;
        // A denied access check still returns true, which consumes the press without leaving
        // anything pending.
        return true;
    }

    private void Update() {
        // Runs on every barrel but acts only on the pending one, once neither Use nor JoyUse is
        // held; clearing s_pending first makes it open at most once per press.
        if (s_pending != this || ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return;
        s_pending = null;
        Player player = Player.m_localPlayer;
        // A release from more than 5 units away cancels the menu silently.
        if (player == null || (player.transform.position - transform.position).sqrMagnitude > UseDistance * UseDistance) return;
        OpenSorter();
    }

    private void StoreAllFromHold(Player player) {
        // Distance and build access are checked again at hold time, because the player may have
        // moved or access may have changed since the press.
        if (player == null || (player.transform.position - transform.position).sqrMagnitude > UseDistance * UseDistance) return;
        if (!PrivateArea.CheckAccess(transform.position, 0.0f, false, false)) return;
        SortingResult result = SortingEngine.SortAll(player, transform);
        // The "did not fit" note appears only when some stacks were eligible and some of them
        // remain.
        player.Message(MessageHud.MessageType.TopLeft,
            "Stored " + result.ItemsMoved + " item(s) into " + result.ChestsUsed + " chest(s)." +
            (result.EligibleStacks > 0 && result.RemainingStacks > 0
                ? " " + result.RemainingStacks + " stack(s) did not fit (matching chests full)."
                : string.Empty));
    }

    private void OpenSorter() {
        InventoryGui inventory = InventoryGui.instance;
        if (inventory == null) {
            if (CheckMyStuffPlugin.Log != null) {
                CheckMyStuffPlugin.Log.LogWarning("CheckMyStuff barrel could not open because InventoryGui is unavailable.");
            }
            return;
        }
        // Active stays set until Close, OnDisable or OnDestroy clears it.
        s_active = this;
        inventory.Show(null);
    }

        /// <summary>
        /// This barrel never accepts items used on it.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    public static void Close() { s_active = null; }

    private void OnDestroy() {
        Instances.Remove(this);
        if (s_active == this) s_active = null;
    }
}
