/*
 * Sorts inventory items into display categories and subcategories for this plugin. It prefers
 * database records looked up by prefab name and falls back to "runtime evidence": sets of prefab
 * names gathered from every loaded fermenter, cooking station, smelter, build piece and enabled
 * recipe. TryClassifyTaxonomy wraps TryClassifyDetailed and turns the result into a taxonomy path.
 * The evidence sets are static state shared by every lookup. EnsureRuntimeEvidenceCache fills them
 * lazily, and the evidence helpers call it themselves, so callers need no set-up order. The cache
 * is rebuilt when the ObjectDB instance or its item or recipe counts change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CheckMyStuff.Classification
{
    public static class ItemClassifier
    {
        /// <summary>
        /// Prefab names of items that any fermenter accepts as input; compared ordinally, so case
        /// must match exactly.
        /// </summary>
        private static readonly HashSet<string> FermenterInputs = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FermenterOutputs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Fermenter inputs whose converted output is a Consumable or carries a consume status
        /// effect; always a subset of FermenterInputs.
        /// </summary>
        private static readonly HashSet<string> FermenterMeadBases = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> CookingInputs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Every prefab a smelter takes in or puts out, whatever that smelter makes.
        /// </summary>
        private static readonly HashSet<string> SmelterRelated = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Inputs of smelters where at least one conversion yields an item the database files under
        /// Materials/Ingots; these are reported as the "Ore" family.
        /// </summary>
        private static readonly HashSet<string> SmelterInputs = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> SmelterOutputs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Requirements of pieces that carry a Plant component; every other piece's requirements go
        /// to BuildRequirements instead.
        /// </summary>
        private static readonly HashSet<string> GreenhouseResources = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> BuildRequirements = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ingredients of enabled recipes whose output item type is Consumable.
        /// </summary>
        private static readonly HashSet<string> ConsumableRecipeIngredients = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ingredients of every enabled recipe, whatever its station or output.
        /// </summary>
        private static readonly HashSet<string> AnyRecipeIngredients = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ingredients of enabled station or repair-station recipes whose output is a
        /// non-consumable player inventory item and not an ignored prefab.
        /// </summary>
        private static readonly HashSet<string> StationCraftingInputs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Cache key for the evidence: the ObjectDB instance ID plus its item and recipe counts at
        /// build time. int.MinValue and -1 mean nothing has been cached yet.
        /// </summary>
        private static int s_runtimeObjectDbInstanceId = int.MinValue;
        private static int s_runtimeItemCount = -1;
        private static int s_runtimeRecipeCount = -1;
        private static bool s_runtimeEvidenceReady;

        public static bool HasStationEvidence => s_runtimeEvidenceReady;

        /// <summary>
        /// Goes up by one on each evidence rebuild, so callers can notice when earlier
        /// classifications may be stale.
        /// </summary>
        public static int EvidenceRevision { get; private set; }

        /// <summary>
        /// Reads the evidence set directly and does not trigger a rebuild, so it returns false
        /// until EnsureRuntimeEvidenceCache has run at least once.
        /// </summary>
        public static bool IsStationCraftingInput(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && StationCraftingInputs.Contains(prefab);
        }

        /// <summary>
        /// Returns false only for null items, items without shared data, quest items, or a failed
        /// runtime fallback. Checks run in priority order: fermenter evidence first, then the
        /// name-based mead base test, then the database record, then item type. On failure the
        /// outputs stay at Ingredients/"AllTypes".
        /// </summary>
        public static bool TryClassifyDetailed(ItemDrop.ItemData item, out CheckMyStuffCategory category, out string subcategory)
        {
            category = CheckMyStuffCategory.Ingredients;
            subcategory = "AllTypes";
            if (item == null || item.m_shared == null || item.m_shared.m_questItem)
            {
                return false;
            }

            ItemClassificationRecord record = null;
            if (item.m_dropPrefab != null)
            {
                ItemDatabase.TryGet(Utils.GetPrefabName(item.m_dropPrefab.name), out record);
            }

            // Fermenter evidence may override only items with no record, no main category, or an
            // Ingredients main category. A record that places an item elsewhere wins, even when
            // the item is fermentable.
            bool fermenterInput = record == null || !record.MainCategory.HasValue || record.MainCategory.Value == CheckMyStuffCategory.Ingredients;
            if (fermenterInput)
            {
                EnsureRuntimeEvidenceCache();
                if (IsFermenterInput(item))
                {
                    if (IsFermenterMeadBase(item))
                    {
                        category = CheckMyStuffCategory.Consumables;
                        subcategory = "MeadsAndPotions";
                    }
                    else
                    {
                        category = CheckMyStuffCategory.Ingredients;
                        subcategory = "Fermentables";
                    }
                    return true;
                }
            }

            // The name test runs only for items missing from the database. An item whose prefab or
            // display name contains both "mead" and "base" as whole tokens becomes a consumable,
            // even if no fermenter accepts it.
            if (record == null && IsRuntimeMeadBase(item))
            {
                category = CheckMyStuffCategory.Consumables;
                subcategory = "MeadsAndPotions";
                return true;
            }

            // A record's main category is taken as it stands. Its subcategory is kept only when
            // non-empty and accepted by IsValid for that category; otherwise one is derived from
            // the evidence.
            if (record != null && record.MainCategory.HasValue)
            {
                category = record.MainCategory.Value;
                if (!string.IsNullOrEmpty(record.Subcategory) && CheckMyStuffSubcategories.IsValid(category, record.Subcategory))
                {
                    subcategory = record.Subcategory;
                    return true;
                }

                EnsureRuntimeEvidenceCache();
                subcategory = DeriveSubcategory(item, category);
                return true;
            }

            // Reached only for items with no record, or a record without a main category that
            // fermenter evidence did not match.
            if (!TryClassifyRuntimeMain(item, out category))
            {
                return false;
            }

            subcategory = DeriveSubcategory(item, category);
            return true;
        }

        /// <summary>
        /// Ignored runtime prefabs are rejected before any other classification. A record with a
        /// TaxonomyType wins outright. Otherwise the detailed category is remapped and passed to
        /// ItemTaxonomy to build a runtime path. On a false return after TryClassifyDetailed has
        /// succeeded, category and legacySubcategory keep the detailed, possibly remapped, values.
        /// </summary>
        public static bool TryClassifyTaxonomy(ItemDrop.ItemData item, out CheckMyStuffCategory category, out ItemTaxonomyPath path, out string legacySubcategory)
        {
            path = new ItemTaxonomyPath(null, null, null, null, null);
            legacySubcategory = "AllTypes";
            if (item != null && item.m_dropPrefab != null && ItemTaxonomy.IsIgnoredRuntimePrefab(Utils.GetPrefabName(item.m_dropPrefab.name)))
            {
                category = CheckMyStuffCategory.Ingredients;
                return false;
            }

            if (!TryClassifyDetailed(item, out category, out legacySubcategory))
            {
                return false;
            }

            // A second database lookup by the same prefab name; TryClassifyDetailed does not hand
            // back the record it found.
            ItemClassificationRecord record = null;
            if (item.m_dropPrefab != null)
            {
                ItemDatabase.TryGet(Utils.GetPrefabName(item.m_dropPrefab.name), out record);
            }

            if (record != null && !string.IsNullOrEmpty(record.TaxonomyType))
            {
                category = ItemTaxonomy.GetMainCategory(record);
                path = ItemTaxonomy.GetPath(record);
                return true;
            }

            string prefabName = item.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab.name);
            // Before the runtime path is built, Valuables are folded into Misc with "TraderGoods",
            // and Equipment ammo is moved to Misc while keeping "Ammo" as its legacy subcategory.
            if (category == CheckMyStuffCategory.Valuables)
            {
                category = CheckMyStuffCategory.Misc;
                legacySubcategory = "TraderGoods";
            }
            else if (category == CheckMyStuffCategory.Equipment && legacySubcategory == "Ammo")
            {
                category = CheckMyStuffCategory.Misc;
            }

            path = ItemTaxonomy.GetRuntimePath(prefabName, item, category, legacySubcategory);
            // A null or empty path counts as failure, so the item gets no taxonomy placement.
            if (path == null || path.Depth == 0)
            {
                return false;
            }

            // The main category is re-read from the path's type and category, so it can differ
            // from the remapped category passed in.
            category = ItemTaxonomy.GetMainCategory(path.Type, path.Category);
            return true;
        }

        /// <summary>
        /// Returns false only when there is no ObjectDB yet, leaving any earlier evidence in place.
        /// Otherwise it rebuilds when the cache key differs. The key holds counts only, so a list
        /// with items swapped but the same count is not noticed. The whole rebuild clears all sets
        /// and rescans every loaded object.
        /// </summary>
        public static bool EnsureRuntimeEvidenceCache()
        {
            ObjectDB objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                return false;
            }

            int objectDbId = objectDb.GetInstanceID();
            if (s_runtimeEvidenceReady &&
                s_runtimeObjectDbInstanceId == objectDbId &&
                s_runtimeItemCount == objectDb.m_items.Count &&
                s_runtimeRecipeCount == objectDb.m_recipes.Count)
            {
                return true;
            }

            // Clearing first means a rebuild never merges with evidence from an earlier ObjectDB.
            ClearRuntimeEvidence();

            // FindObjectsOfTypeAll also returns inactive objects and prefab assets, so stations
            // need not be placed in the world to count as evidence.
            Fermenter[] fermenters = Resources.FindObjectsOfTypeAll<Fermenter>();
            for (int fermenterIndex = 0; fermenterIndex < fermenters.Length; fermenterIndex++)
            {
                Fermenter fermenter = fermenters[fermenterIndex];
                if (fermenter == null || fermenter.m_conversion == null)
                {
                    continue;
                }

                for (int conversionIndex = 0; conversionIndex < fermenter.m_conversion.Count; conversionIndex++)
                {
                    Fermenter.ItemConversion conversion = fermenter.m_conversion[conversionIndex];
                    if (conversion == null)
                    {
                        continue;
                    }

                    AddItemDrop(FermenterInputs, conversion.m_from);
                    AddItemDrop(FermenterOutputs, conversion.m_to);
                    ItemDrop.ItemData outputData = conversion.m_to == null ? null : conversion.m_to.m_itemData;
                    // Example: a conversion whose output is a Consumable adds its input to
                    // FermenterMeadBases, and the item then shows as Consumables/"MeadsAndPotions"
                    // rather than Ingredients/"Fermentables".
                    if (outputData != null && outputData.m_shared != null && (outputData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || outputData.m_shared.m_consumeStatusEffect != null))
                    {
                        AddItemDrop(FermenterMeadBases, conversion.m_from);
                    }
                }
            }

            CookingStation[] cookingStations = Resources.FindObjectsOfTypeAll<CookingStation>();
            for (int cookingIndex = 0; cookingIndex < cookingStations.Length; cookingIndex++)
            {
                CookingStation cookingStation = cookingStations[cookingIndex];
                if (cookingStation == null || cookingStation.m_conversion == null)
                {
                    continue;
                }

                for (int conversionIndex = 0; conversionIndex < cookingStation.m_conversion.Count; conversionIndex++)
                {
                    CookingStation.ItemConversion conversion = cookingStation.m_conversion[conversionIndex];
                    if (conversion != null)
                    {
                        AddItemDrop(CookingInputs, conversion.m_from);
                    }
                }
            }

            Smelter[] smelters = Resources.FindObjectsOfTypeAll<Smelter>();
            for (int smelterIndex = 0; smelterIndex < smelters.Length; smelterIndex++)
            {
                Smelter smelter = smelters[smelterIndex];
                if (smelter == null || smelter.m_conversion == null)
                {
                    continue;
                }

                // A first pass over all of this smelter's conversions decides whether it makes
                // ingots. Then every conversion of that smelter counts as ore-to-ingot evidence,
                // not only the conversion that matched.
                bool hasMetalOutput = false;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion != null && conversion.m_to != null && ItemDatabase.TryGet(Utils.GetPrefabName(conversion.m_to.gameObject.name), out ItemClassificationRecord outputRecord) && outputRecord.TaxonomyType == "Materials" && outputRecord.TaxonomyCategory == "Ingots")
                    {
                        hasMetalOutput = true;
                    }
                }

                for (int conversionIndex = 0; conversionIndex < smelter.m_conversion.Count; conversionIndex++)
                {
                    Smelter.ItemConversion conversion = smelter.m_conversion[conversionIndex];
                    if (conversion == null)
                    {
                        continue;
                    }

                    AddItemDrop(SmelterRelated, conversion.m_from);
                    if (hasMetalOutput)
                    {
                        AddItemDrop(SmelterInputs, conversion.m_from);
                    }

                    AddItemDrop(SmelterRelated, conversion.m_to);
                    if (hasMetalOutput)
                    {
                        AddItemDrop(SmelterOutputs, conversion.m_to);
                    }
                }
            }

            // Every Piece, placed or not, adds its resource requirements to exactly one of the two
            // sets, chosen by whether the piece has a Plant component.
            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            for (int pieceIndex = 0; pieceIndex < pieces.Length; pieceIndex++)
            {
                Piece piece = pieces[pieceIndex];
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }

                if (piece.GetComponent<Plant>() != null)
                {
                    AddRequirements(GreenhouseResources, piece.m_resources);
                }
                else
                {
                    AddRequirements(BuildRequirements, piece.m_resources);
                }
            }

            // Disabled recipes and recipes without resources add no evidence at all.
            if (objectDb.m_recipes != null)
            {
                for (int recipeIndex = 0; recipeIndex < objectDb.m_recipes.Count; recipeIndex++)
                {
                    Recipe recipe = objectDb.m_recipes[recipeIndex];
                    if (recipe == null || !recipe.m_enabled || recipe.m_resources == null)
                    {
                        continue;
                    }

                    AddRequirements(AnyRecipeIngredients, recipe.m_resources);
                    if (recipe.m_craftingStation != null || recipe.m_repairStation != null)
                    {
                        // Requires a crafting or repair station and an output that passes
                        // IsPlayerInventoryItem, is not Consumable, and is not an ignored prefab.
                        if (recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null && ItemTaxonomy.IsPlayerInventoryItem(recipe.m_item.m_itemData) && recipe.m_item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable && !ItemTaxonomy.IsIgnoredRuntimePrefab(Utils.GetPrefabName(recipe.m_item.gameObject.name)))
                        {
                            AddRequirements(StationCraftingInputs, recipe.m_resources);
                        }
                    }
                    // Unlike the station check above, this applies to consumable outputs made
                    // anywhere, with or without a station.
                    if (recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null && recipe.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    {
                        AddRequirements(ConsumableRecipeIngredients, recipe.m_resources);
                    }
                }
            }

            // The key is stored only after every set is filled. If a scan throws,
            // s_runtimeEvidenceReady stays false and the next call rescans from the start.
            s_runtimeObjectDbInstanceId = objectDbId;
            s_runtimeItemCount = objectDb.m_items.Count;
            s_runtimeRecipeCount = objectDb.m_recipes.Count;
            s_runtimeEvidenceReady = true;
            EvidenceRevision++;
            CheckMyStuffPlugin.Log?.LogInfo("CheckMyStuff runtime classification evidence cached: " +
                "fermenterIn=" + FermenterInputs.Count + " fermenterOut=" + FermenterOutputs.Count +
                " cookingIn=" + CookingInputs.Count + " smelter=" + SmelterRelated.Count +
                " greenhouse=" + GreenhouseResources.Count + " build=" + BuildRequirements.Count +
                " consumableRecipe=" + ConsumableRecipeIngredients.Count + " recipe=" + AnyRecipeIngredients.Count + ".");
            return true;
        }

        /// <summary>
        /// Also drops the ready flag and instance ID, so the next EnsureRuntimeEvidenceCache call
        /// always rebuilds. The stored counts are left as they are; the false flag alone forces the
        /// mismatch.
        /// </summary>
        private static void ClearRuntimeEvidence()
        {
            FermenterInputs.Clear();
            FermenterOutputs.Clear();
            FermenterMeadBases.Clear();
            CookingInputs.Clear();
            SmelterRelated.Clear();
            SmelterInputs.Clear();
            SmelterOutputs.Clear();
            GreenhouseResources.Clear();
            BuildRequirements.Clear();
            ConsumableRecipeIngredients.Clear();
            AnyRecipeIngredients.Clear();
            StationCraftingInputs.Clear();
            s_runtimeEvidenceReady = false;
            s_runtimeObjectDbInstanceId = int.MinValue;
        }

        /// <summary>
        /// Stores the prefab name taken from the drop's GameObject name; empty names are skipped,
        /// and duplicates collapse because the target is a set.
        /// </summary>
        private static void AddItemDrop(HashSet<string> target, ItemDrop itemDrop)
        {
            if (target == null || itemDrop == null || itemDrop.gameObject == null)
            {
                return;
            }

            string prefabName = Utils.GetPrefabName(itemDrop.gameObject.name);
            if (!string.IsNullOrEmpty(prefabName))
            {
                target.Add(prefabName);
            }
        }

        /// <summary>
        /// Null requirements or null resource items are skipped, so a partly empty requirement list
        /// still adds its valid entries.
        /// </summary>
        private static void AddRequirements(HashSet<string> target, Piece.Requirement[] requirements)
        {
            if (target == null || requirements == null)
            {
                return;
            }

            for (int requirementIndex = 0; requirementIndex < requirements.Length; requirementIndex++)
            {
                Piece.Requirement requirement = requirements[requirementIndex];
                if (requirement == null)
                {
                    continue;
                }

                AddItemDrop(target, requirement.m_resItem);
            }
        }

        /// <summary>
        /// Every evidence test goes through here, which is why the Is helpers always see a current
        /// cache without the caller ensuring it. Items without a drop prefab never match.
        /// </summary>
        private static bool EvidenceContains(ItemDrop.ItemData item, HashSet<string> evidence)
        {
            if (item == null || item.m_dropPrefab == null || evidence == null)
            {
                return false;
            }

            EnsureRuntimeEvidenceCache();
            string prefab = Utils.GetPrefabName(item.m_dropPrefab.name);
            return evidence.Contains(prefab);
        }

        /// <summary>
        /// Assumes item.m_shared is non-null, which TryClassifyDetailed has already checked. Always
        /// returns true; unlisted item types land in Misc.
        /// </summary>
        private static bool TryClassifyRuntimeMain(ItemDrop.ItemData item, out CheckMyStuffCategory category)
        {
            category = CheckMyStuffCategory.Ingredients;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Trophy:
                    category = CheckMyStuffCategory.Trophies;
                    return true;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                case ItemDrop.ItemData.ItemType.Trinket:
                    category = CheckMyStuffCategory.Equipment;
                    return true;
                case ItemDrop.ItemData.ItemType.Fish:
                    category = CheckMyStuffCategory.Ingredients;
                    return true;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // A fermented output is always Consumables. Otherwise a consumable that feeds
                    // a cooking station, or one with zero food, stamina and eitr that is used in a
                    // consumable recipe, counts as an ingredient.
                    if (IsFermenterOutput(item))
                    {
                        category = CheckMyStuffCategory.Consumables;
                    }
                    else if (IsCookingInput(item) || (IsConsumableRecipeIngredient(item) && !HasFoodStats(item)))
                    {
                        category = CheckMyStuffCategory.Ingredients;
                    }
                    else
                    {
                        category = CheckMyStuffCategory.Consumables;
                    }
                    return true;
                case ItemDrop.ItemData.ItemType.Material:
                    // Order decides ties. Plant-piece requirements come first, then cooking or
                    // consumable-recipe inputs. Next comes valuable-for-sale: no smelter, build or
                    // recipe use and a positive value; an unused material worth 10 becomes
                    // Valuables. The rest split into BuildAndCraft or Misc.
                    if (IsGreenhouseResource(item)) category = CheckMyStuffCategory.Greenhouse;
                    else if (IsCookingInput(item) || IsConsumableRecipeIngredient(item)) category = CheckMyStuffCategory.Ingredients;
                    else if (!IsBuildOrCraftMaterial(item) && item.m_shared.m_value > 0) category = CheckMyStuffCategory.Valuables;
                    else category = IsBuildRequirement(item) || IsStationCraftingInput(item.m_dropPrefab == null ? null : Utils.GetPrefabName(item.m_dropPrefab.name)) || GetRuntimeMaterialFamily(item) != null ? CheckMyStuffCategory.BuildAndCraft : CheckMyStuffCategory.Misc;
                    return true;
                // These types go to Valuables only when their value is above zero; a value of 0
                // gives Misc.
                case ItemDrop.ItemData.ItemType.None:
                case ItemDrop.ItemData.ItemType.Customization:
                case ItemDrop.ItemData.ItemType.Misc:
                    category = item.m_shared.m_value > 0 ? CheckMyStuffCategory.Valuables : CheckMyStuffCategory.Misc;
                    return true;
                default:
                    category = CheckMyStuffCategory.Misc;
                    return true;
            }
        }

        /// <summary>
        /// Builds a subcategory from the chosen main category and the evidence sets. Each branch is
        /// a priority chain: the first test that matches decides, and unknown categories fall back
        /// to "AllTypes".
        /// </summary>
        private static string DeriveSubcategory(ItemDrop.ItemData item, CheckMyStuffCategory category)
        {
            switch (category)
            {
                case CheckMyStuffCategory.Ingredients:
                    // Fermenter input beats Fish. A fish that a fermenter accepts is filed as
                    // "Fermentables", not "RawFood".
                    return IsFermenterInput(item)
                        ? "Fermentables"
                        : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish
                            ? "RawFood"
                            : IsCookingInput(item) || IsConsumableRecipeIngredient(item) ? "CookingIngredients" : "OtherIngredients";
                case CheckMyStuffCategory.BuildAndCraft:
                    // Smelter use beats build use, and build use beats general recipe use; an item
                    // that is both smelted and built with is filed as "SmeltingAndProcessing".
                    return IsSmelterRelated(item) ? "SmeltingAndProcessing"
                        : IsBuildRequirement(item) ? "BuildingMaterials"
                            : IsAnyRecipeIngredient(item) ? "CraftingMaterials" : "OtherMaterials";
                case CheckMyStuffCategory.Equipment:
                    return GetEquipmentSubcategory(item.m_shared.m_itemType);
                case CheckMyStuffCategory.Consumables:
                    // Any positive food, stamina or eitr makes it "Food", even when a status
                    // effect is also present.
                    return HasFoodStats(item) ? "Food" :
                        (item.m_shared.m_consumeStatusEffect != null || IsFermenterOutput(item)) ? "MeadsAndPotions" : "OtherConsumables";
                case CheckMyStuffCategory.Greenhouse:
                    return IsGreenhouseResource(item) ? "SeedsAndPlanting" : "FarmingMaterials";
                case CheckMyStuffCategory.Trophies:
                    return "Trophies";
                case CheckMyStuffCategory.Valuables:
                    return item.m_shared.m_value > 0 ? "TraderGoods" : "OtherValuables";
                case CheckMyStuffCategory.Misc:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization ? "Customization" : "Miscellaneous";
                default:
                    return "AllTypes";
            }
        }

        /// <summary>
        /// Shoulder items count as armor and Torch as a tool. Utility, Trinket and any unlisted
        /// type all come out as "Accessories".
        /// </summary>
        private static string GetEquipmentSubcategory(ItemDrop.ItemData.ItemType itemType)
        {
            switch (itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "Weapons";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "Shields";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Accessories";
                default:
                    return "Accessories";
            }
        }

        /// <summary>
        /// Zero or negative values in all three stats mean no food stats.
        /// </summary>
        private static bool HasFoodStats(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
        }

        private static bool IsFermenterInput(ItemDrop.ItemData item) { return EvidenceContains(item, FermenterInputs); }
        private static bool IsFermenterOutput(ItemDrop.ItemData item) { return EvidenceContains(item, FermenterOutputs); }
        private static bool IsFermenterMeadBase(ItemDrop.ItemData item) { return EvidenceContains(item, FermenterMeadBases); }
        private static bool IsCookingInput(ItemDrop.ItemData item) { return EvidenceContains(item, CookingInputs); }
        private static bool IsSmelterRelated(ItemDrop.ItemData item) { return EvidenceContains(item, SmelterRelated); }

        /// <summary>
        /// Ingot evidence is checked before ore, so an item that one ingot smelter outputs and
        /// another takes in is reported as "Ingots". Returns null when neither applies.
        /// </summary>
        public static string GetRuntimeMaterialFamily(ItemDrop.ItemData item)
        {
            if (EvidenceContains(item, SmelterOutputs)) return "Ingots";
            if (EvidenceContains(item, SmelterInputs)) return "Ore";
            return null;
        }

        /// <summary>
        /// Works through evidence, then name tokens, then stats, so fermenter evidence beats the
        /// words in an item's name. Null items or items without shared data default to "Food".
        /// </summary>
        public static string GetRuntimeConsumableType(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return "Food";
            }

            if (IsFermenterMeadBase(item) || IsRuntimeMeadBase(item))
            {
                return "Mead Base";
            }

            if (IsFermenterOutput(item))
            {
                return "Mead";
            }

            // Joins the prefab name and the shared m_name with a space, so a token can match in
            // either, and a token that runs across the join is cut off.
            string searchable = (item.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab.name)) + " " + item.m_shared.m_name;
            if (ContainsItemToken(searchable, "mead") || ContainsItemToken(searchable, "wine"))
            {
                return "Mead";
            }

            if (ContainsItemToken(searchable, "potion"))
            {
                return "Potion";
            }

            if (HasFoodStats(item))
            {
                return "Food";
            }

            // Reached only by items with no food stats; a consume status effect then means
            // "Potion", otherwise "Food".
            return item.m_shared.m_consumeStatusEffect != null ? "Potion" : "Food";
        }

        /// <summary>
        /// Name-only mead base test, used when no fermenter evidence exists. Example:
        /// "MeadBaseHoney" matches, because "Mead" and "Base" each sit at a word or camel-case
        /// boundary.
        /// </summary>
        private static bool IsRuntimeMeadBase(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string searchable = (item.m_dropPrefab == null ? string.Empty : Utils.GetPrefabName(item.m_dropPrefab.name)) + " " + item.m_shared.m_name;
            return ContainsItemToken(searchable, "mead") && ContainsItemToken(searchable, "base") ||
                ContainsItemToken(searchable, "wine") && ContainsItemToken(searchable, "base");
        }

        /// <summary>
        /// Case-insensitive search for the token as a whole word. A match counts only when it
        /// starts and ends at the string edge, a non-letter, or a lowercase-to-uppercase change. A
        /// token longer than the value skips the loop and returns false.
        /// </summary>
        private static bool ContainsItemToken(string value, string token)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int index = 0; index <= value.Length - token.Length; index++)
            {
                if (string.Compare(value, index, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                int end = index + token.Length;
                // The && binds before the ||, so a start is valid at index 0, after a non-letter,
                // or where a lowercase letter is followed by an uppercase one.
                bool startsToken = index == 0 || !char.IsLetter(value[index - 1]) || char.IsLower(value[index - 1]) && char.IsUpper(value[index]);
                // Example: in "Meadow", "Mead" matches at index 0, but the next char 'o' is a
                // lowercase letter, so endsToken is false and there is no match.
                bool endsToken = end == value.Length || !char.IsLetter(value[end]) || char.IsLower(value[end - 1]) && char.IsUpper(value[end]);
                if (startsToken && endsToken)
                {
                    return true;
                }
            }

            return false;
        }
        private static bool IsGreenhouseResource(ItemDrop.ItemData item) { return EvidenceContains(item, GreenhouseResources); }
        private static bool IsBuildRequirement(ItemDrop.ItemData item) { return EvidenceContains(item, BuildRequirements); }
        private static bool IsConsumableRecipeIngredient(ItemDrop.ItemData item) { return EvidenceContains(item, ConsumableRecipeIngredients); }
        private static bool IsAnyRecipeIngredient(ItemDrop.ItemData item) { return EvidenceContains(item, AnyRecipeIngredients); }
        /// <summary>
        /// True when the item is used at a smelter, in a build piece, or in any enabled recipe;
        /// this keeps such materials out of Valuables.
        /// </summary>
        private static bool IsBuildOrCraftMaterial(ItemDrop.ItemData item) { return IsSmelterRelated(item) || IsBuildRequirement(item) || IsAnyRecipeIngredient(item); }
    }
}
