/*
 * Loads the mod through BepInEx and sets up the item classification catalog, the chest label
 * checks and Harmony patches in Awake. Barrel registration waits until Jotunn reports that vanilla
 * prefabs are available. Each frame, Update refreshes the runtime item taxonomy, draws the chest
 * label and barrel interfaces, and runs any pending sorting retry. The registration handler
 * unsubscribes itself only after a successful registration. A false result or an exception leaves
 * it subscribed, so a later raise of the event tries again. OnDestroy detaches the handler if it
 * is still attached.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using BepInEx.Logging;
using System;

namespace CheckMyStuff
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class CheckMyStuffPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalsalix.checkmystuff";
        public const string PluginName = "CheckMyStuff";
        public const string PluginVersion = "1.0.4";
        public const string CreatorCredit = "Created by DALSALIX";

        /// <summary>
        /// Stays null until Awake assigns it, so other code checks it for null before logging.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            _ = new Harmony(PluginGuid).PatchAll(typeof(CheckMyStuffPlugin).Assembly);
            Classification.ItemDatabase.Initialize(typeof(CheckMyStuffPlugin).Assembly);
            Classification.ItemDatabase.ValidateCatalog();
            Classification.ChestLabelManager.ValidateContract();
            UI.ChestLabelUi.ValidateContract();
            // Registration is deferred because the barrel depends on vanilla prefabs that may not
            // exist yet when Awake runs.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBarrelWhenReady;
            Logger.LogInfo($"CheckMyStuff {PluginVersion} loaded: {Classification.ItemDatabase.Count} classified items; category and exact-item routing active.");
            Logger.LogInfo("Waiting for Jotunn vanilla-prefab availability before registering the CheckMyStuff barrel.");
            Logger.LogInfo(CreatorCredit + ".");
        }

        private void Update()
        {
            // The taxonomy refresh runs every frame, but only while ObjectDB.instance exists.
            if (ObjectDB.instance != null)
            {
                Classification.ItemTaxonomy.RefreshRuntimeItems(ObjectDB.instance);
            }
            UI.ChestLabelUi.Draw();
            UI.BarrelUi.Draw();
            Routing.SortingEngine.ProcessPendingRetry();
        }

        private void RegisterBarrelWhenReady()
        {
            try
            {
                // On a false result the handler stays attached, so the next availability event
                // retries while chest labels keep working.
                if (!Barrel.BarrelRegistrar.Register())
                {
                    Logger.LogError("CheckMyStuff barrel registration did not complete. Chest labels remain available.");
                    return;
                }

                // The handler is removed only after success, so a successful registration is not
                // repeated on later events.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterBarrelWhenReady;
                Logger.LogInfo("CheckMyStuff barrel registered after vanilla prefabs became available.");
            }
            catch (Exception exception)
            {
                Logger.LogError("CheckMyStuff barrel registration failed after vanilla prefabs became available: " + exception);
            }
        }

        /// <summary>
        /// Detaches the handler in case registration never succeeded and it is still subscribed.
        /// </summary>
        private void OnDestroy() => PrefabManager.OnVanillaPrefabsAvailable -= RegisterBarrelWhenReady;
    }
}
