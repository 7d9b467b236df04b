/*
 * Puts each item's category path into its tooltip, with one path string cached per prefab name.
 * The cache is dropped whenever ItemTaxonomy.Revision changes, so edited taxonomy data shows up on
 * the next hover. Unclassifiable items cache an empty string, which InsertPath leaves out of the
 * tooltip.
 */
using System;
using System.Collections.Generic;
using CheckMyStuff.Classification;
using HarmonyLib;

namespace CheckMyStuff.UI
{
    // Adds the item's category path to its inventory hover card, right above
    // the weight line (falls back to the card's end for oddly shaped tooltips).
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class ItemTooltipPatch
    {
        private const string WeightLine = "\n$item_weight";
        private static readonly Dictionary<string, string> Lines =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Starts at int.MinValue so the first GetLine call finds a mismatch and syncs to the
        /// current revision, unless Revision itself equals that value.
        /// </summary>
        private static int s_revision = int.MinValue;

        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Appended tooltips are skipped so only the main card gets the path line.
            if (appending || item == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            __result = InsertPath(__result, GetLine(item));
        }

        internal static string InsertPath(string tooltip, string path)
        {
            if (string.IsNullOrEmpty(tooltip) || string.IsNullOrEmpty(path))
            {
                return tooltip;
            }

            // Example: "Sword\n$item_weight: 2" with path "Equipment > Weapons" becomes
            // "Sword\n<size=80%>Equipment > Weapons</size>\n$item_weight: 2".
            string line = "\n<size=80%>" + path + "</size>";
            int weightLine = tooltip.IndexOf(WeightLine, StringComparison.Ordinal);
            return weightLine >= 0 ? tooltip.Insert(weightLine, line) : tooltip + line;
        }

        private static string GetLine(ItemDrop.ItemData item)
        {
            if (s_revision != ItemTaxonomy.Revision)
            {
                Lines.Clear();
                s_revision = ItemTaxonomy.Revision;
            }

            // Items without a drop prefab have no cache key, so they are classified again on every
            // tooltip.
            string prefab = item.m_dropPrefab != null
                ? Utils.GetPrefabName(item.m_dropPrefab.name)
                : null;
            if (prefab != null && Lines.TryGetValue(prefab, out string cached))
            {
                return cached;
            }

            CheckMyStuffCategory category;
            ItemTaxonomyPath path;
            string legacySubcategory;
            string line = ItemClassifier.TryClassifyTaxonomy(item, out category, out path, out legacySubcategory)
                ? ItemTaxonomy.GetTooltipPath(path)
                : string.Empty;
            // A failed classification is cached too, as the empty string, so it is not retried
            // until the revision changes.
            if (prefab != null)
            {
                Lines[prefab] = line;
            }

            return line;
        }
    }
}
