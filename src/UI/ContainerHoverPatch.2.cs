using CheckMyStuff.Classification;
using HarmonyLib;
using UnityEngine;

namespace CheckMyStuff.UI
{
    // Container.GetHoverText is invoked often enough while aiming; cache by instance and
    // ZDO revision so the configured label is decoded only when the chest changes.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        private static Container s_container;
        private static uint s_revision;
        private static string s_label;

        private static void Postfix(Container __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result)) return;

            ZNetView view = __instance.GetComponent<ZNetView>();
            uint revision = view != null && view.IsValid() && view.GetZDO() != null ? view.GetZDO().DataRevision : 0u;
            if (!ReferenceEquals(__instance, s_container) || revision != s_revision || revision == 0u)
            {
                s_container = __instance;
                s_revision = revision;
                s_label = ChestLabelManager.TryRead(__instance, out ChestLabelState state) && state != null && state.Enabled
                    ? ItemTaxonomy.GetLabelShortName(state)
                    : null;
            }
            __result = AppendLabel(__result, s_label);
        }

        internal static string AppendLabel(string hoverText, string label)
        {
            return string.IsNullOrEmpty(label) ? hoverText : hoverText + "\n" + label;
        }
    }
}
