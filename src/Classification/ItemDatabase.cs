/*
 * Loads a JSON item catalog embedded in the assembly into static tables: classification records,
 * excluded prefabs, grouped prefabs and legacy scope mappings. Initialize must run before anything
 * else reads these tables. It parses and checks the whole catalog into local collections and
 * copies them into the static fields only after every check passes, so a catalog that fails leaves
 * the tables empty and a later call can try again. TryGet and IsExcluded are the read paths the
 * taxonomy code uses. ValidateCatalog rechecks the loaded records against the taxonomy and against
 * the selectable categories.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace CheckMyStuff.Classification
{
    public static class ItemDatabase
    {
        /// <summary>
        /// Shape the embedded JSON is deserialized into. Initialize rejects it unless SchemaVersion
        /// is 3 and Items (non-empty), ExcludedPrefabs and LegacyScopes are all present.
        /// </summary>
        sealed class Catalog
        {
            public int SchemaVersion { get; set; }
            public CatalogItem[] Items { get; set; }
            public string[] ExcludedPrefabs { get; set; }
            public Dictionary<string, string[]> LegacyScopes { get; set; }
        }
        /// <summary>
        /// One catalog entry. Path lists the taxonomy parts from the root down and has two to five
        /// of them. Its last part must equal Group when Group is set, and otherwise "@" followed by
        /// Prefab.
        /// </summary>
        sealed class CatalogItem
        {
            public string Prefab { get; set; }
            public string DisplayName { get; set; }
            public string[] Path { get; set; }
            public string Group { get; set; }
            public int NativeType { get; set; }
            public bool Quest { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Keyed by prefab name with ordinal, case-sensitive comparison. Initialize fills it once
        /// and nothing in this class clears it.
        /// </summary>
        private static readonly Dictionary<string, ItemClassificationRecord> Records =
            new Dictionary<string, ItemClassificationRecord>(System.StringComparer.Ordinal);
        private static HashSet<string> Excluded = new HashSet<string>(System.StringComparer.Ordinal);
        private static HashSet<string> GroupedPrefabs = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps an old path, joined the way TaxonomyOrganization.Key joins parts, to the prefab
        /// names that replace it. TaxonomyOrganization reads it to translate old selections.
        /// </summary>
        internal static Dictionary<string, string[]> LegacyScopes = new Dictionary<string, string[]>();

        public static int Count { get { return Records.Count; } }
        public static IEnumerable<ItemClassificationRecord> All { get { return Records.Values; } }

        public static void Initialize(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new System.ArgumentNullException("assembly");
            }

            // A non-empty table means an earlier call succeeded, so loading happens at most once.
            // A failed load leaves Records empty, which allows another attempt.
            if (Records.Count > 0)
            {
                return;
            }

            Catalog catalog;
            using (Stream stream = assembly.GetManifestResourceStream("CheckMyStuff.item-catalog.json"))
            {
                if (stream == null)
                {
                    throw new System.InvalidOperationException("Item catalog is missing.");
                }

                using (var reader = new StreamReader(stream))
                {
                    catalog = JsonConvert.DeserializeObject<Catalog>(reader.ReadToEnd());
                }
            }

            if (catalog == null || catalog.SchemaVersion != 3 || catalog.Items == null || catalog.Items.Length == 0
                || catalog.ExcludedPrefabs == null || catalog.LegacyScopes == null)
            {
                throw new System.InvalidOperationException("Item catalog schema is invalid.");
            }

            // Everything is built into locals first, so a throw anywhere below leaves the static
            // tables unchanged.
            var records = new Dictionary<string, ItemClassificationRecord>(System.StringComparer.Ordinal);
            var excluded = new HashSet<string>(catalog.ExcludedPrefabs, System.StringComparer.Ordinal);
            var grouped = new HashSet<string>(System.StringComparer.Ordinal);
            var leaves = new HashSet<string>(System.StringComparer.Ordinal);
            var branches = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (CatalogItem item in catalog.Items)
            {
                // Example: an ungrouped item with Prefab "Foo" must have a Path ending in "@Foo".
                // With Group "Bars" the path must end in "Bars", and that group name may not be
                // blank or start with "@", because "@" marks single-item leaves. An item whose
                // prefab is also in the excluded list is rejected.
                if (item == null || string.IsNullOrWhiteSpace(item.Prefab) || string.IsNullOrWhiteSpace(item.DisplayName) || item.Path == null
                    || item.Path.Length < 2 || item.Path.Length > 5 || item.Path[item.Path.Length - 1] != (item.Group ?? "@" + item.Prefab)
                    || excluded.Contains(item.Prefab) || (item.Group != null && (string.IsNullOrWhiteSpace(item.Group) || item.Group.StartsWith("@", System.StringComparison.Ordinal))))
                {
                    throw new System.InvalidOperationException("Invalid or excluded catalog item.");
                }
                if (item.Group != null)
                {
                    grouped.Add(item.Prefab);
                }
                // Parts are joined with the unit-separator character so the keys of different
                // paths cannot run together. Several grouped items may share one leaf, so a
                // repeated leaf is not an error.
                leaves.Add(string.Join("\x1f", item.Path));
                // Records every proper prefix of the path: for A/B/C this adds A and A+B, but not
                // A+B+C.
                for (int depth = 1; depth < item.Path.Length; depth++)
                {
                    branches.Add(string.Join("\x1f", item.Path, 0, depth));
                }
                foreach (string part in item.Path)
                {
                    if (string.IsNullOrWhiteSpace(part))
                    {
                        throw new System.InvalidOperationException("Empty path field: " + item.Prefab);
                    }
                }
                // MainCategory depends only on the root part and throws for an unknown root.
                // Levels beyond the path length become empty strings, which ItemTaxonomyPath
                // treats as the end of the path.
                var record = new ItemClassificationRecord
                {
                    Prefab = item.Prefab,
                    DisplayName = item.DisplayName,
                    NativeItemType = item.NativeType.ToString(),
                    IsQuestItem = item.Quest,
                    MainCategory = ItemTaxonomy.GetMainCategory(item.Path[0], null),
                    TaxonomyType = item.Path[0],
                    TaxonomyCategory = item.Path[1],
                    TaxonomySubcategory = item.Path.Length > 2 ? item.Path[2] : string.Empty,
                    TaxonomySubsubcategory = item.Path.Length > 3 ? item.Path[3] : string.Empty,
                    TaxonomyItem = item.Path.Length > 4 ? item.Path[4] : string.Empty,
                    ClassificationStatus = item.Reason != null && (item.Reason.StartsWith("Explicit", System.StringComparison.Ordinal)
                        || item.Reason.Contains("user")) ? ClassificationStatus.ManualOverride : ClassificationStatus.AutoDerived,
                    Notes = item.Reason
                };
                // Dictionary.Add throws on a repeated key, so each prefab may appear only once in
                // the catalog.
                records.Add(record.Prefab, record);
            }

            // A path that is both an item's leaf and a prefix of another item's path would be a
            // selectable item and a folder at once, so the whole catalog is rejected.
            foreach (string leaf in leaves)
            {
                if (branches.Contains(leaf))
                {
                    throw new System.InvalidOperationException("Catalog leaf is also a branch: " + leaf);
                }
            }
            foreach (var item in records)
            {
                Records.Add(item.Key, item.Value);
            }
            // The sets are swapped in whole only after every check has passed.
            Excluded = excluded;
            GroupedPrefabs = grouped;
            LegacyScopes = catalog.LegacyScopes;
        }

        public static bool TryGet(string prefabName, out ItemClassificationRecord record)
        {
            record = null;
            // The empty-name guard keeps a null key away from the dictionary, and record stays
            // null on every false result.
            return !string.IsNullOrEmpty(prefabName) && Records.TryGetValue(prefabName, out record);
        }

        public static bool IsExcluded(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && Excluded.Contains(prefabName);
        }

        /// <summary>
        /// Rechecks the records loaded by Initialize through the taxonomy's own path type, and
        /// throws on the first problem it finds.
        /// </summary>
        public static void ValidateCatalog()
        {
            if (Records.Count == 0)
            {
                throw new System.InvalidOperationException("Catalog is empty.");
            }
            var categories = new HashSet<CheckMyStuffCategory>();
            foreach (ItemClassificationRecord record in Records.Values)
            {
                categories.Add(record.MainCategory.Value);
                ItemTaxonomyPath path = ItemTaxonomy.GetPath(record);
                string leaf = path.Depth < 2 ? string.Empty : path.GetPart(path.Depth - 1);
                // A record passes if its leaf is its own "@" entry, or if it is a grouped prefab
                // whose leaf is a plain group name.
                bool grouped = leaf == "@" + record.Prefab || (GroupedPrefabs.Contains(record.Prefab) && !leaf.StartsWith("@", System.StringComparison.Ordinal));
                // Also rejects any path whose first two parts are the same text.
                if (path.Depth < 2 || !grouped || path.Type == path.Category)
                {
                    throw new System.InvalidOperationException("Invalid catalog path: " + record.Prefab);
                }
            }
            // Only the number of distinct main categories is compared with the number of
            // selectable categories.
            if (categories.Count != CheckMyStuffCategoryNames.GetSelectableCategories().Length)
            {
                throw new System.InvalidOperationException("Catalog does not cover all selectable categories.");
            }
        }
    }
}
