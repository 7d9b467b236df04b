/*
 * Registers every container with ContainerFinder as soon as its Awake finishes.
 */
using HarmonyLib;

namespace CheckMyStuff.Routing
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            ContainerFinder.Register(__instance);
        }
    }
}
