/*
 * After any pawn is killed, drops that pawn's kidnapping record if one exists, logging it as
 * removed rather than rescued.
 */
using HarmonyLib;
using Verse;

namespace Blackout
{
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Patch_Pawn_Kill_Cleanup
    {
        static void Postfix(Pawn __instance)
        {
            var component = KidnappedWorldComponent.Instance;
            if (component == null) return;

            if (component.GetKidnappedData(__instance) != null)
            {
                component.UnregisterKidnapping(__instance, false);
            }
        }
    }
}
