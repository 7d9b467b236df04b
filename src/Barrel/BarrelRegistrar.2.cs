/*
 * Registers a Hammer build piece, once, through Jotunn, cloned from the vanilla barrel chest
 * prefab. The clone is scaled up, its Container is removed and a BarrelController is added, so it
 * acts as the sorter rather than as storage. Every failure logs an error and returns false,
 * leaving the registered flag unset so a later call can retry. After a success, further calls
 * return true without adding the piece again.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CheckMyStuff.Barrel
{
    /// <summary>Jotunn-owned wooden-barrel clone. The source prefab is left untouched.</summary>
    public static class BarrelRegistrar
    {
        public const string PrefabName = "piece_checkmystuff_barrel";
        public const string BasePrefabName = "piece_chest_barrel";
        /// <summary>
        /// Set only after PieceManager accepts the piece.
        /// </summary>
        private static bool s_registered;
        public static bool Register()
        {
            if (s_registered) return true;
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePrefabName);
            if (basePrefab == null)
            {
                CheckMyStuffPlugin.Log.LogError("Jotunn vanilla-prefab stage is active, but base prefab '" + BasePrefabName + "' is unavailable.");
                return false;
            }
            PieceConfig config = new PieceConfig
            {
                Name = "CheckMyStuff Barrel",
                Description = "Routes eligible bag items into nearby labeled chests.",
                PieceTable = "Hammer",
                Category = "Misc",
                Enabled = true,
                AllowedInDungeons = false,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("Silver", 20, 0, true),
                    new RequirementConfig("Iron", 20, 0, true),
                    new RequirementConfig("BlackMetal", 20, 0, true),
                    new RequirementConfig("Wood", 60, 0, true),
                    new RequirementConfig("DeerHide", 20, 0, true)
                }
            };
            // The clone is built from the base prefab's name, and the config supplies the build
            // cost and menu placement.
            CustomPiece piece = new CustomPiece(PrefabName, basePrefab.name, config);
            if (!piece.IsValid())
            {
                CheckMyStuffPlugin.Log.LogError("CheckMyStuff barrel CustomPiece is invalid after vanilla-prefab availability.");
                return false;
            }
            GameObject clone = piece.PiecePrefab;
            if (clone == null)
            {
                CheckMyStuffPlugin.Log.LogError("CheckMyStuff barrel prefab clone is null after vanilla-prefab availability.");
                return false;
            }
            // Multiplies the existing scale, so (1, 1, 1) becomes (1.15, 1.15, 1.15).
            clone.transform.localScale *= 1.15f;
            Container originalContainer = clone.GetComponent<Container>();
            // The second argument permits destroying a component on a prefab that is not a scene
            // instance; without the Container, the barrel holds no items itself.
            if (originalContainer != null) Object.DestroyImmediate(originalContainer, true);
            // Guards against adding a second controller if the clone already carries one.
            if (clone.GetComponent<BarrelController>() == null) clone.AddComponent<BarrelController>();
            if (!PieceManager.Instance.AddPiece(piece))
            {
                CheckMyStuffPlugin.Log.LogError("Jotunn rejected the CheckMyStuff barrel registration.");
                return false;
            }
            s_registered = true;
            CheckMyStuffPlugin.Log.LogInfo("Registered CheckMyStuff barrel from vanilla base '" + basePrefab.name + "' in Hammer > Misc.");
            return true;
        }
    }
}
