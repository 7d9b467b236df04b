using System;
using System.Collections.Generic;
using CheckMyStuff.Classification;
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace CheckMyStuff.UI
{
    // Insert the breadcrumb between the total name and weight/value. Use the vanilla weight
    // row as the anchor so unrelated tooltip blocks cannot displace item identity.
    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip), new Type[] {
        typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemTooltipPatch
    {
        private const string WeightLine = "\n$item_weight";
        private static readonly Dictionary<string, string> Lines = new Dictionary<string, string>(StringComparer.Ordinal);
        private static int s_revision = int.MinValue;

        private static void Postfix(ItemData item, bool appending, ref string __result)
        {
            if (appending || item == null || string.IsNullOrEmpty(__result)) return;
            __result = InsertPath(__result, GetLine(item));
        }

        internal static string InsertPath(string tooltip, string path)
        {
            if (string.IsNullOrEmpty(tooltip) || string.IsNullOrEmpty(path)) return tooltip;
            string line = "\n<size=80%>" + path + "</size>";
            int weight = tooltip.IndexOf(WeightLine, StringComparison.Ordinal);
            return weight < 0 ? tooltip + line : tooltip.Insert(weight, line);
        }

        private static string GetLine(ItemData item)
        {
            if (s_revision != ItemTaxonomy.Revision) { Lines.Clear(); s_revision = ItemTaxonomy.Revision; }
            string prefab = item.m_dropPrefab == null ? null : Utils.GetPrefabName(item.m_dropPrefab.name);
            if (prefab != null && Lines.TryGetValue(prefab, out string cached)) return cached;
            string line = ItemClassifier.TryClassifyTaxonomy(item, out _, out ItemTaxonomyPath path, out _)
                ? ItemTaxonomy.GetTooltipPath(path) : string.Empty;
            if (prefab != null) Lines[prefab] = line;
            return line;
        }
    }
}
