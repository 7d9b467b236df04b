/*
 * Starts the add-on and drives it every frame. On load it keeps the logger, applies every Harmony
 * patch in this assembly, loads and validates the item catalog and the label contracts, then
 * registers the barrel. Registration runs right away if vanilla prefabs are already available, and
 * otherwise runs when the content module raises VanillaReady. Each frame it refreshes runtime item
 * classification from ObjectDB when one exists, then draws the chest label UI and the barrel UI.
 * The event handler is removed only after a successful registration, and again when the plugin is
 * destroyed.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Runeskald.Compat;
using System;
using System.Reflection;
using CheckMyStuff.Classification;
using CheckMyStuff.UI;
using CheckMyStuff.Barrel;

namespace CheckMyStuff
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(RuneskaldGuid, RuneskaldMinVersion)]
    [RuneskaldMod(ThunderstorePackage = "DALSALIX-CheckMyStuff")]
    public sealed class CheckMyStuffPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalsalix.checkmystuff";
        public const string PluginName = "CheckMyStuff";
        public const string PluginVersion = "1.1.2";
        public const string CreatorCredit = "Created by DALSALIX";
        public const string RuneskaldGuid = "dalsalix.runeskald";
        public const string RuneskaldMinVersion = "1.1.0";

        /// <summary>
        /// Null until Awake runs, so other classes check it for null before logging.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // PatchAll applies every Harmony patch class found in this assembly.
            new Harmony(PluginGuid).PatchAll(typeof(CheckMyStuffPlugin).Assembly);
            ItemDatabase.Initialize(typeof(CheckMyStuffPlugin).Assembly);
            ItemDatabase.ValidateCatalog();
            ChestLabelManager.ValidateContract();
            ChestLabelUi.ValidateContract();
            // In the immediate path nothing is subscribed, so a failed registration there is not
            // retried by a later VanillaReady event.
            if (Runeskald.Content.ContentModule.IsVanillaReady)
                RegisterBarrelWhenReady();
            else
                Runeskald.Content.ContentModule.VanillaReady += RegisterBarrelWhenReady;
            Logger.LogInfo($"CheckMyStuff {PluginVersion} loaded: {ItemDatabase.Count} classified items; category and exact-item routing active.");
            Logger.LogInfo("Waiting for Runeskald vanilla-prefab availability before registering the CheckMyStuff barrel.");
            Logger.LogInfo(CreatorCredit + ".");
        }

        private void Update()
        {
            // ObjectDB.instance is null until game data is loaded, so the refresh is skipped until
            // then and then repeats every frame.
            if (ObjectDB.instance != null)
                ItemTaxonomy.RefreshRuntimeItems(ObjectDB.instance);
            ChestLabelUi.Draw();
            BarrelUi.Draw();
        }

        private void RegisterBarrelWhenReady()
        {
            try
            {
                // Register returning false or throwing leaves the handler subscribed, so a later
                // VanillaReady raise tries again. Removing a handler that was never added does
                // nothing.
                if (!BarrelRegistrar.Register())
                {
                    Logger.LogError("CheckMyStuff barrel registration did not complete. Chest labels remain available.");
                    return;
                }
                Runeskald.Content.ContentModule.VanillaReady -= RegisterBarrelWhenReady;
                Logger.LogInfo("CheckMyStuff barrel registered after vanilla prefabs became available.");
            }
            catch (Exception ex)
            {
                Logger.LogError("CheckMyStuff barrel registration failed after vanilla prefabs became available: " + ex);
            }
        }

        private void OnDestroy()
        {
            // The event is static, so without this it would keep a delegate bound to this
            // destroyed instance.
            Runeskald.Content.ContentModule.VanillaReady -= RegisterBarrelWhenReady;
        }
    }
}
