/*
 * Places items in a tree of up to five levels (type, category, subcategory, sub-subcategory, item)
 * for browsing and labelling. Catalog records from ItemDatabase supply fixed paths.
 * RefreshRuntimeItems scans the game's ObjectDB, marks which prefabs the player can actually own,
 * and gives unknown items fallback paths through GetRuntimePath, which caches them in
 * RuntimeItems. GetChildren merges both sources to list the options under a path, and the display
 * helpers turn paths into labels. ItemTaxonomyPath is the path value, whose depth is the number of
 * leading non-empty parts. TaxonomyOrganization maps old saved selections onto the current tree
 * through ItemDatabase.LegacyScopes.
 */
using System;
using System.Collections.Generic;

namespace CheckMyStuff.Classification
{
    public static class ItemTaxonomy
    {
        /// <summary>
        /// A fallback path for a prefab that is not in the catalog, with its main category and the
        /// name shown for its "@" leaf.
        /// </summary>
        private sealed class RuntimeEntry
        {
            public CheckMyStuffCategory Category;
            public ItemTaxonomyPath Path;
            public string DisplayName;
        }
        private static readonly Dictionary<string, RuntimeEntry> RuntimeItems = new Dictionary<string, RuntimeEntry>(System.StringComparer.Ordinal);
        /// <summary>
        /// Prefabs found in the last ObjectDB scan, whether from the catalog or added at runtime.
        /// GetChildren uses it to hide catalog items the current game lacks.
        /// </summary>
        private static readonly HashSet<string> AvailablePrefabs = new HashSet<string>(System.StringComparer.Ordinal);
        private static int s_revision;
        /// <summary>
        /// These three values fingerprint the last scanned ObjectDB. An item count of -1 means no
        /// scan has happened yet.
        /// </summary>
        private static int s_objectDbId = int.MinValue;
        private static int s_itemCount = -1;
        private static int s_recipeCount = -1;
        /// <summary>
        /// Goes up by one after each completed rescan, so callers can tell the runtime additions
        /// have changed.
        /// </summary>
        internal static int Revision { get { return s_revision; } }

        public static ItemTaxonomyPath GetPath(ItemClassificationRecord record)
        {
            // A null record yields an empty path of depth 0 rather than throwing.
            return record == null ? new ItemTaxonomyPath(null, null, null, null, null)
                : new ItemTaxonomyPath(record.TaxonomyType, record.TaxonomyCategory,
                    record.TaxonomySubcategory, record.TaxonomySubsubcategory, record.TaxonomyItem);
        }

        public static CheckMyStuffCategory GetMainCategory(ItemClassificationRecord record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }
            return GetMainCategory(record.TaxonomyType, record.TaxonomyCategory);
        }

        /// <summary>
        /// The category argument is ignored; only the root decides. Example: "Garden" gives
        /// Greenhouse. An unknown root throws instead of falling back to a default.
        /// </summary>
        public static CheckMyStuffCategory GetMainCategory(string type, string category)
        {
            switch (type)
            {
                case "Materials": return CheckMyStuffCategory.BuildAndCraft;
                case "Equipment": return CheckMyStuffCategory.Equipment;
                case "Ingredients": return CheckMyStuffCategory.Ingredients;
                case "Consumables": return CheckMyStuffCategory.Consumables;
                case "Garden": return CheckMyStuffCategory.Greenhouse;
                case "Trophies": return CheckMyStuffCategory.Trophies;
                case "Misc": return CheckMyStuffCategory.Misc;
                default: throw new System.InvalidOperationException("Unknown taxonomy root: " + type);
            }
        }

        public static bool IsHiddenRecord(ItemClassificationRecord record)
        {
            // A null record counts as hidden.
            return record == null || ItemDatabase.IsExcluded(record.Prefab);
        }

        public static bool IsIgnoredRuntimePrefab(string prefabName)
        {
            return ItemDatabase.IsExcluded(prefabName);
        }

        /// <summary>
        /// Decides whether an item looks like something a player can carry: it needs a real item
        /// type, a stack size of at least 1, an icon and a name.
        /// </summary>
        internal static bool IsPlayerInventoryItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) { return false; }
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.None
                || shared.m_itemType == ItemDrop.ItemData.ItemType.Customization
                || shared.m_maxStackSize < 1 || shared.m_icons == null || shared.m_icons.Length == 0
                || string.IsNullOrWhiteSpace(shared.m_name))
            {
                return false;
            }
            // For a "$" localization token, the item is rejected when localizing returns the token
            // unchanged or the token without "$" in square brackets, meaning it has no
            // translation.
            if (shared.m_name[0] == '$' && Localization.instance != null)
            {
                string localized = Localization.instance.Localize(shared.m_name);
                if (localized == shared.m_name || localized == "[" + shared.m_name.Substring(1) + "]")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the runtime tables from an ObjectDB. It is skipped while the same instance
        /// holds the same item and recipe counts.
        /// </summary>
        public static void RefreshRuntimeItems(ObjectDB objectDb)
        {
            if (objectDb == null || objectDb.m_items == null || objectDb.m_recipes == null)
            {
                return;
            }
            int objectId = objectDb.GetInstanceID();
            if (s_objectDbId == objectId && s_itemCount == objectDb.m_items.Count && s_recipeCount == objectDb.m_recipes.Count)
            {
                return;
            }

            // Both tables are emptied before the scan, so entries from an earlier ObjectDB do not
            // survive.
            RuntimeItems.Clear();
            AvailablePrefabs.Clear();
            ItemClassifier.EnsureRuntimeEvidenceCache();
            foreach (UnityEngine.GameObject prefab in objectDb.m_items)
            {
                if (prefab == null) { continue; }
                string name = Utils.GetPrefabName(prefab.name);
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                if (IsIgnoredRuntimePrefab(name) || item == null) { continue; }
                ItemClassificationRecord known;
                bool hasKnown = ItemDatabase.TryGet(name, out known);
                // Catalog prefabs count as available even if they fail the inventory check.
                // Unknown prefabs must pass it.
                if (!hasKnown && !IsPlayerInventoryItem(item.m_itemData))
                {
                    continue;
                }
                AvailablePrefabs.Add(name);
                // Quest items that are not in the catalog are marked available but get no runtime
                // path.
                if (!hasKnown && !item.m_itemData.m_shared.m_questItem)
                {
                    ItemDrop.ItemData runtime = item.m_itemData;
                    // When the item data has no drop prefab, the prefab is set on a clone rather
                    // than on item.m_itemData before it is classified.
                    if (runtime.m_dropPrefab == null)
                    {
                        runtime = runtime.Clone();
                        runtime.m_dropPrefab = prefab;
                    }
                    CheckMyStuffCategory category;
                    string legacy;
                    if (ItemClassifier.TryClassifyDetailed(runtime, out category, out legacy))
                    {
                        // The returned path is not used here; the call matters because it stores
                        // the entry in RuntimeItems.
                        GetRuntimePath(name, runtime, category, legacy);
                    }
                }
            }
            // The fingerprint is saved only after the loop finishes, so a scan interrupted by an
            // exception is repeated on the next call.
            s_objectDbId = objectId;
            s_itemCount = objectDb.m_items.Count;
            s_recipeCount = objectDb.m_recipes.Count;
            s_revision++;
            if (CheckMyStuffPlugin.Log != null)
                CheckMyStuffPlugin.Log.LogInfo("Catalog: " + AvailablePrefabs.Count + " available player items; " + RuntimeItems.Count + " runtime additions.");
        }

        /// <summary>
        /// Builds, caches and returns a fallback path for an item not in the catalog. Where the
        /// path includes the item's own leaf, that leaf is "@" plus the prefab name.
        /// </summary>
        public static ItemTaxonomyPath GetRuntimePath(string prefabName, ItemDrop.ItemData item,
            CheckMyStuffCategory category, string legacy)
        {
            // Excluded prefabs and items that fail the inventory check get an empty path and are
            // not cached.
            if (string.IsNullOrEmpty(prefabName) || IsIgnoredRuntimePrefab(prefabName) || !IsPlayerInventoryItem(item))
            {
                return new ItemTaxonomyPath(null, null, null, null, null);
            }
            RuntimeEntry existing;
            // A cached entry is returned as it is, even if category or legacy now differ from the
            // first call.
            if (RuntimeItems.TryGetValue(prefabName, out existing)) { return existing.Path; }

            string leaf = "@" + prefabName;
            ItemTaxonomyPath path;
            string displayName;
            // Valuables and ammo both go under the Misc root, so their stored Category becomes
            // Misc through GetMainCategory.
            if (category == CheckMyStuffCategory.Valuables)
            {
                path = new ItemTaxonomyPath("Misc", "Valuables", "Gems", null, null);
            }
            else if (legacy == "Ammo") { path = new ItemTaxonomyPath("Misc", "Ammo", null, null, null); }
            else if (category == CheckMyStuffCategory.Consumables)
            {
                string type = ItemClassifier.GetRuntimeConsumableType(item);
                // Example: a runtime potion lands at Consumables/Mead/Misc/@Foo, matching the
                // catalog's "Mead" naming.
                if (type == "Potion") { type = "Mead"; }
                path = new ItemTaxonomyPath("Consumables", type, "Misc", leaf, null);
            }
            else if (category == CheckMyStuffCategory.BuildAndCraft)
            {
                string family = ItemClassifier.GetRuntimeMaterialFamily(item);
                // Ore or ingot items reach five levels. An ingot "Foo" gives
                // Materials/Crafting/Blacksmith/Ingots/@Foo, and anything else in that family goes
                // under "Scrap / Ore".
                if (prefabName == "Ashwood") { path = new ItemTaxonomyPath("Materials", "Building", "Wood", leaf, null); }
                else if (family == "Ore" || family == "Ingots")
                    path = new ItemTaxonomyPath("Materials", "Crafting", "Blacksmith", family == "Ingots" ? "Ingots" : "Scrap / Ore", leaf);
                else if (ItemClassifier.IsStationCraftingInput(prefabName)) { path = new ItemTaxonomyPath("Materials", "Crafting", "Crafting Items", leaf, null); }
                else { path = new ItemTaxonomyPath("Materials", "Building", "Misc", leaf, null); }
            }
            else if (category == CheckMyStuffCategory.Equipment)
            {
                string group = EquipmentGroup(item.m_shared.m_itemType);
                // Equipment paths stop at the group and have no item leaf, so every runtime item
                // of that kind shares a node such as Equipment/Helm.
                path = group == "Arms" ? new ItemTaxonomyPath("Equipment", "Arms", ArmsGroup(item), null, null) : new ItemTaxonomyPath("Equipment", group, null, null, null);
            }
            else if (category == CheckMyStuffCategory.Ingredients)
            {
                path = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish
                    ? new ItemTaxonomyPath("Ingredients", "Fishing", "Fish", leaf, null)
                    : new ItemTaxonomyPath("Ingredients", "Cooking Ingredients", leaf, null, null);
            }
            else if (category == CheckMyStuffCategory.Greenhouse)
            {
                path = new ItemTaxonomyPath("Garden", "Seeds", "Misc", leaf, null);
            }
            else if (category == CheckMyStuffCategory.Trophies)
            {
                // Trophies sit directly under the root, for example Trophies/@Foo at depth 2.
                path = new ItemTaxonomyPath("Trophies", leaf, null, null, null);
            }
            else
            {
                path = new ItemTaxonomyPath("Misc", "Other Items", null, null, null);
            }

            displayName = item.m_shared.m_name;
            // Only "$" tokens are localized; other names are stored as they are.
            if (displayName.StartsWith("$", System.StringComparison.Ordinal) && Localization.instance != null)
            {
                displayName = Localization.instance.Localize(displayName);
            }
            RuntimeItems[prefabName] = new RuntimeEntry
            {
                Category = GetMainCategory(path.Type, path.Category),
                Path = path,
                DisplayName = displayName
            };
            return path;
        }

        private static string ArmsGroup(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { return "Shields"; }
            // Tools include tool and torch types and anything using the pickaxe or fishing skill.
            // Every other shield-free arm is a weapon.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_skillType == Skills.SkillType.Fishing)
                return "Tools";
            return "Weapons";
        }

        private static string EquipmentGroup(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "Helm";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest";
                case ItemDrop.ItemData.ItemType.Legs: return "Legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Capes";
                case ItemDrop.ItemData.ItemType.Trinket: return "Trinkets";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                // Item types not listed here fall back to Equipment/Misc.
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "Arms";
                default: return "Misc";
            }
        }

        public static string GetOptionDisplayName(string value)
        {
            // Only "@" values stand for single items. Plain group names are their own label. An
            // item is looked up in the catalog first, then in the runtime entries.
            if (string.IsNullOrEmpty(value) || value[0] != '@') { return value; }
            ItemClassificationRecord record;
            if (ItemDatabase.TryGet(value.Substring(1), out record)) { return record.DisplayName; }
            RuntimeEntry runtime;
            return RuntimeItems.TryGetValue(value.Substring(1), out runtime) ? runtime.DisplayName : "Unavailable item";
        }

        /// <summary>
        /// Returns the distinct parts at the next level below parent among all catalog and runtime
        /// paths of the given category. A null parent lists the roots.
        /// </summary>
        public static List<string> GetChildren(CheckMyStuffCategory category, ItemTaxonomyPath parent)
        {
            var values = new HashSet<string>(System.StringComparer.Ordinal);
            int prefix = parent == null ? 0 : parent.Depth;
            if (prefix >= 5) { return new List<string>(); }
            foreach (ItemClassificationRecord record in ItemDatabase.All)
            {
                // Before the first scan every catalog record is listed. After it, only records
                // whose prefab the scan found are listed.
                if (record.MainCategory != category || (s_itemCount >= 0 && !AvailablePrefabs.Contains(record.Prefab))) { continue; }
                ItemTaxonomyPath path = GetPath(record);
                // Parent parts that are empty act as wildcards, so a depth-2 parent collects part
                // index 2 from every deeper path that shares its first two parts.
                if (path.Depth <= prefix || (parent != null && !parent.Matches(path))) { continue; }
                values.Add(path.GetPart(prefix));
            }
            foreach (RuntimeEntry runtime in RuntimeItems.Values)
            {
                if (runtime.Category != category || runtime.Path.Depth <= prefix || (parent != null && !parent.Matches(runtime.Path))) { continue; }
                values.Add(runtime.Path.GetPart(prefix));
            }
            var result = new List<string>(values);
            // Options are sorted by their shown name, ignoring case. Equal names fall back to
            // ordinal order of the raw value, so the order is the same on every call.
            result.Sort(delegate(string a, string b)
            {
                int display = System.StringComparer.OrdinalIgnoreCase.Compare(GetOptionDisplayName(a), GetOptionDisplayName(b));
                return display != 0 ? display : System.StringComparer.Ordinal.Compare(a, b);
            });
            return result;
        }

        public static string GetTooltipPath(ItemTaxonomyPath path)
        {
            if (path == null || path.Depth == 0)
            {
                return string.Empty;
            }
            var labels = new List<string>();
            for (int depth = 0; depth < path.Depth; depth++)
            {
                string value = path.GetPart(depth);
                if (value.StartsWith("@", System.StringComparison.Ordinal)) { break; }
                labels.Add(value);
            }
            return string.Join(" -> ", labels.ToArray());
        }

        /// <summary>
        /// A path is final when nothing lies below it. Each call runs a full GetChildren scan.
        /// </summary>
        public static bool IsFinalChoice(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            return path != null && path.Depth > 0 && GetChildren(category, path).Count == 0;
        }

        public static ItemTaxonomyPath GetInitialBrowsePath(CheckMyStuffCategory category)
        {
            // Valuables opens at Misc/Valuables. Every other category opens at the root named by
            // its display name.
            return new ItemTaxonomyPath(category == CheckMyStuffCategory.Valuables ? "Misc" : CheckMyStuffCategoryNames.ToDisplayName(category),
                category == CheckMyStuffCategory.Valuables ? "Valuables" : null, null, null, null);
        }

        /// <summary>
        /// The root level is left out of the label; each later level is shown by its display name.
        /// A path shorter than two levels reads "All Types".
        /// </summary>
        public static string GetSelectionDisplayName(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            if (path == null || path.Depth < 2)
            {
                return "All Types";
            }
            var labels = new List<string>();
            for (int depth = 1; depth < path.Depth; depth++)
            {
                labels.Add(GetOptionDisplayName(path.GetPart(depth)));
            }
            return string.Join("  ›  ", labels.ToArray());
        }

        public static string GetLabelShortName(ChestLabelState state)
        {
            if (state == null)
            {
                return string.Empty;
            }
            // With explicit selections, each one shows its deepest part, sorted ignoring case, one
            // per line.
            if (state.Selections.Count > 0)
            {
                var names = new List<string>();
                foreach (ItemTaxonomyPath path in state.Selections)
                {
                    names.Add(GetOptionDisplayName(path.GetPart(path.Depth - 1)));
                }
                names.Sort(System.StringComparer.OrdinalIgnoreCase);
                return string.Join("\n", names.ToArray());
            }
            // Without selections, the label is the stored subcategory, or the category's display
            // name when that subcategory is "AllTypes".
            return state.Subcategory != "AllTypes" ? state.Subcategory : CheckMyStuffCategoryNames.ToDisplayName(state.Category);
        }

        public static string GetSelectionsDisplayName(CheckMyStuffCategory category, IList<ItemTaxonomyPath> paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return "All Types";
            }
            if (paths.Count == 1)
            {
                return GetSelectionDisplayName(category, paths[0]);
            }
            var values = new List<string>();
            foreach (ItemTaxonomyPath path in paths)
            {
                // Null or empty paths are skipped. Each remaining path contributes only its
                // deepest part.
                if (path != null && path.Depth > 0) { values.Add(GetOptionDisplayName(path.GetPart(path.Depth - 1))); }
            }
            return string.Join(", ", values.ToArray());
        }

        public static ItemTaxonomyPath NormalizeSelection(CheckMyStuffCategory category, ItemTaxonomyPath path)
        {
            // The category argument is not used.
            return TaxonomyOrganization.Normalize(path);
        }
    }

    /// <summary>
    /// A five-part taxonomy path. Null parts are stored as empty strings, and the values cannot be
    /// changed from outside.
    /// </summary>
    public sealed class ItemTaxonomyPath
    {
        public ItemTaxonomyPath(string type, string category, string subcategory, string subsubcategory, string item = null)
        {
            Type = type ?? string.Empty;
            Category = category ?? string.Empty;
            Subcategory = subcategory ?? string.Empty;
            Subsubcategory = subsubcategory ?? string.Empty;
            Item = item ?? string.Empty;
        }

        public string Type { get; private set; }
        public string Category { get; private set; }
        public string Subcategory { get; private set; }
        public string Subsubcategory { get; private set; }
        public string Item { get; private set; }

        public string GetPart(int index)
        {
            switch (index) { case 0: return Type; case 1: return Category; case 2: return Subcategory; case 3: return Subsubcategory; case 4: return Item; default: throw new ArgumentOutOfRangeException("index"); }
        }

        public int Depth
        {
            // Counts leading non-empty parts and stops at the first gap. Example: ("A", "", "C")
            // has depth 1, so "C" is never reached by GetPart loops that run to Depth.
            get
            {
                if (string.IsNullOrEmpty(Type)) { return 0; }
                if (string.IsNullOrEmpty(Category)) { return 1; }
                if (string.IsNullOrEmpty(Subcategory)) { return 2; }
                if (string.IsNullOrEmpty(Subsubcategory)) { return 3; }
                return string.IsNullOrEmpty(Item) ? 4 : 5;
            }
        }

        /// <summary>
        /// Appends value at the next free level. An empty value or a full path returns the same
        /// instance.
        /// </summary>
        public ItemTaxonomyPath WithChild(string value)
        {
            if (string.IsNullOrEmpty(value) || Depth >= 5) { return this; }
            if (Depth == 0) { return new ItemTaxonomyPath(value, null, null, null, null); }
            if (Depth == 1) { return new ItemTaxonomyPath(Type, value, null, null, null); }
            if (Depth == 2) { return new ItemTaxonomyPath(Type, Category, value, null, null); }
            if (Depth == 3) { return new ItemTaxonomyPath(Type, Category, Subcategory, value, null); }
            return new ItemTaxonomyPath(Type, Category, Subcategory, Subsubcategory, value);
        }

        /// <summary>
        /// Drops the deepest counted part. A depth-0 path returns itself.
        /// </summary>
        public ItemTaxonomyPath Parent()
        {
            if (Depth == 0) { return this; }
            if (Depth == 1) { return new ItemTaxonomyPath(null, null, null, null, null); }
            if (Depth == 2) { return new ItemTaxonomyPath(Type, null, null, null, null); }
            if (Depth == 3) { return new ItemTaxonomyPath(Type, Category, null, null, null); }
            if (Depth == 4) { return new ItemTaxonomyPath(Type, Category, Subcategory, null, null); }
            return new ItemTaxonomyPath(Type, Category, Subcategory, Subsubcategory, null);
        }

        /// <summary>
        /// Treats this path as a pattern: each non-empty part must equal the other path's part
        /// exactly, and empty parts match anything. Example: Misc/Valuables matches
        /// Misc/Valuables/Gems but not Misc/Ammo.
        /// </summary>
        public bool Matches(ItemTaxonomyPath item)
        {
            return item != null
                && Match(Type, item.Type) && Match(Category, item.Category) && Match(Subcategory, item.Subcategory)
                && Match(Subsubcategory, item.Subsubcategory) && Match(Item, item.Item);
        }

        private static bool Match(string selected, string actual)
        {
            return string.IsNullOrEmpty(selected) || string.Equals(selected, actual, System.StringComparison.Ordinal);
        }
    }

    internal static class TaxonomyOrganization
    {
        /// <summary>
        /// Keys of every prefix of every catalog path. A key found here is a location in the
        /// current tree and needs no translation.
        /// </summary>
        private static readonly HashSet<string> CurrentScopes = new HashSet<string>(System.StringComparer.Ordinal);
        private static int s_count = -1;

        private static void EnsureScopes()
        {
            // The cache is rebuilt whenever the catalog record count differs from the count it was
            // built for; s_count starts at -1, which forces the first build.
            if (s_count == ItemDatabase.Count) { return; }
            CurrentScopes.Clear();
            foreach (ItemClassificationRecord record in ItemDatabase.All)
            {
                ItemTaxonomyPath path = ItemTaxonomy.GetPath(record);
                for (; path.Depth > 0; path = path.Parent())
                {
                    CurrentScopes.Add(Key(path));
                }
            }
            s_count = ItemDatabase.Count;
        }

        /// <summary>
        /// Joins only the first Depth parts with the same separator the catalog uses for leaves, so
        /// keys line up with ItemDatabase.LegacyScopes. A null path gives an empty string.
        /// </summary>
        internal static string Key(ItemTaxonomyPath path)
        {
            if (path == null) { return string.Empty; }
            string[] values = new string[path.Depth];
            for (int i = 0; i < values.Length; i++) { values[i] = path.GetPart(i); }
            return string.Join("\x1f", values);
        }

        public static ItemTaxonomyPath Normalize(ItemTaxonomyPath path)
        {
            if (path == null || path.Depth == 0) { return path; }
            EnsureScopes();
            string key = Key(path);
            if (CurrentScopes.Contains(key)) { return path; }

            string[] replacements;
            // An old scope that mapped to exactly one prefab is replaced by that catalog item's
            // full path, provided the prefab is still in the catalog.
            if (ItemDatabase.LegacyScopes.TryGetValue(key, out replacements) && replacements.Length == 1)
            {
                ItemClassificationRecord record;
                if (ItemDatabase.TryGet(replacements[0], out record))
                {
                    return ItemTaxonomy.GetPath(record);
                }
            }
            // An old scope with several replacements is left as it is; Matches resolves it item by
            // item.
            if (replacements != null && replacements.Length > 1) { return path; }
            // Old roots for drinks and food become second-level categories under Consumables, so
            // each part moves down a level and the old fifth part is dropped. "Potion" becomes
            // "Mead".
            if (path.Type == "Food" || path.Type == "Mead" || path.Type == "Mead Base" || path.Type == "Potion")
                return new ItemTaxonomyPath("Consumables", path.Type == "Potion" ? "Mead" : path.Type, path.Category, path.Subcategory, path.Subsubcategory);
            // Farming and Trophy roots are renamed in place and keep their depth.
            if (path.Type == "Farming") { return new ItemTaxonomyPath("Garden", path.Category, path.Subcategory, path.Subsubcategory, path.Item); }
            if (path.Type == "Trophy") { return new ItemTaxonomyPath("Trophies", path.Category, path.Subcategory, path.Subsubcategory, path.Item); }
            return path;
        }

        /// <summary>
        /// Tells whether a saved selection covers an item path. The direct pattern match is tried
        /// first.
        /// </summary>
        public static bool Matches(ItemTaxonomyPath selection, ItemTaxonomyPath item)
        {
            if (selection == null || item == null || selection.Depth == 0 || item.Depth == 0) { return false; }
            if (selection.Matches(item)) { return true; }
            EnsureScopes();
            string key = Key(selection);
            // A selection that is a current scope and did not match directly really does not cover
            // the item, so the legacy map is not consulted.
            if (CurrentScopes.Contains(key)) { return false; }
            string[] replacements;
            if (!ItemDatabase.LegacyScopes.TryGetValue(key, out replacements)) { return false; }
            string itemKey = Key(item);
            // For an old scope, the item matches when its full path equals the current path of any
            // prefab listed as a replacement.
            foreach (string prefab in replacements)
            {
                ItemClassificationRecord record;
                if (ItemDatabase.TryGet(prefab, out record) && Key(ItemTaxonomy.GetPath(record)) == itemKey) { return true; }
            }
            return false;
        }
    }
}
