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
