/*
 * Adds a chest's label short name as an extra line under the vanilla hover text. The label is
 * cached for the last hovered container and recomputed only when the hovered chest changes or its
 * network data revision moves, so hovering one chest each frame does not re-read its label. A
 * revision of 0, meaning no valid network object, forces a re-read on every call.
 */
using CheckMyStuff.Classification;
using HarmonyLib;

namespace CheckMyStuff.UI
{
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        private static Container s_container;
        private static uint s_revision;
        private static string s_label;

        private static void Postfix(Container __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            uint revision = view != null && view.IsValid() && view.GetZDO() != null
                ? view.GetZDO().DataRevision
                : 0u;
            // Any label write on the chest bumps the data revision, so a changed label is picked
            // up on the next hover; 0 is never trusted as a cache key.
            if (__instance != s_container || revision != s_revision || revision == 0u)
            {
                s_container = __instance;
                s_revision = revision;
                ChestLabelState state;
                // A chest with no readable label, or a disabled one, caches null, which
                // AppendLabel treats as nothing to add.
                s_label = ChestLabelManager.TryRead(__instance, out state) && state != null && state.Enabled
                    ? ItemTaxonomy.GetLabelShortName(state)
                    : null;
            }

            __result = AppendLabel(__result, s_label);
        }

        internal static string AppendLabel(string hoverText, string label)
        {
            // Example: "Chest\n[E] Open" with label "Ores" becomes "Chest\n[E] Open\nOres"; a null
            // or empty label returns the text untouched.
            return string.IsNullOrEmpty(label) ? hoverText : hoverText + "\n" + label;
        }
    }
}
