/*
 * Builds the barrel piece once by cloning the base barrel prefab, removing its storage container,
 * attaching BarrelController and registering it as a Hammer Misc build piece with its cost list.
 * After a success, further calls return true at once. Each failure logs an error and returns
 * false. s_registered is set only after Pieces.Add succeeds, so a later call can try again.
 */
using Runeskald.Content;
using UnityEngine;

namespace CheckMyStuff.Barrel;

public static class BarrelRegistrar {
    public const string PrefabName = "piece_checkmystuff_barrel";
    public const string BasePrefabName = "piece_chest_barrel";

    private static bool s_registered;

    public static bool Register() {
        if (s_registered) return true;
        GameObject prefab = Prefabs.Clone(BasePrefabName, PrefabName);
        if (prefab == null) {
            CheckMyStuffPlugin.Log.LogError("Runeskald vanilla-prefab stage is active, but base prefab '" + BasePrefabName + "' could not be cloned.");
            return false;
        }
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null) {
            CheckMyStuffPlugin.Log.LogError("CheckMyStuff barrel clone of '" + BasePrefabName + "' has no Piece.");
            // The clone is discarded on every failure after cloning, so no half-built prefab is
            // left behind.
            Object.Destroy(prefab);
            return false;
        }
        piece.m_enabled = true; piece.m_allowedInDungeons = false;
        // Marginally larger than the vanilla barrel.
        prefab.transform.localScale *= 1.15f;
        Container barrelInventory = prefab.GetComponent<Container>();
        // DestroyImmediate removes the container before registration rather than at the end of the
        // frame, so the piece is registered without its own inventory.
        if (barrelInventory != null) Object.DestroyImmediate(barrelInventory, true);
        // This guard keeps a second controller off a clone that already carries one.
        if (prefab.GetComponent<BarrelController>() == null) prefab.AddComponent<BarrelController>();
        PieceDef definition = new PieceDef {
            Name = "CheckMyStuff Barrel", Description = "Routes eligible bag items into nearby labeled chests.",
            Table = "Hammer", Category = Piece.PieceCategory.Misc
        };
        definition.Requirements.Add(new RequirementDef("Silver", 20, 0, true));
        definition.Requirements.Add(new RequirementDef("Iron", 20, 0, true));
        definition.Requirements.Add(new RequirementDef("BlackMetal", 20, 0, true));
        definition.Requirements.Add(new RequirementDef("Wood", 60, 0, true));
        definition.Requirements.Add(new RequirementDef("DeerHide", 20, 0, true));
        if (!Pieces.Add(prefab, definition)) {
            CheckMyStuffPlugin.Log.LogError("Runeskald rejected the CheckMyStuff barrel registration.");
            Object.Destroy(prefab); return false;
        }
        s_registered = true;
        CheckMyStuffPlugin.Log.LogInfo("Registered CheckMyStuff barrel from vanilla base '" + BasePrefabName + "' in Hammer > Misc.");
        return true;
    }
}
