/*
 * While the chest-label search field has focus, clears the Inventory and Use button states before
 * InventoryGui.Update runs, so that frame's Update does not act on those presses.
 */
using HarmonyLib;

namespace CheckMyStuff.UI
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventorySearchKeysPatch
    {
        private static void Prefix()
        {
            if (!ChestLabelUi.IsSearchFocused)
            {
                return;
            }

            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("Use");
        }
    }
}
