/*
 * Ends tracking of a kidnapped pawn when it joins the player faction while on a player home map or
 * in a player caravan. Before SetFaction runs, __state records whether the pawn had a kidnapping
 * record; afterwards that flag and the new faction decide whether to unregister.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.SetFaction))]
    public static class Patch_Pawn_Rescued
    {
        static void Prefix(Pawn __instance, Faction newFaction, out bool __state)
        {
            __state = false;
            var component = KidnappedWorldComponent.Instance;
            if (component == null) return;

            __state = component.GetKidnappedData(__instance) != null;
        }

        static void Postfix(Pawn __instance, Faction newFaction, bool __state)
        {
            if (!__state) return;

            if (newFaction != Faction.OfPlayer) return;

            bool isOnOurMap = __instance.Map != null && __instance.Map.IsPlayerHome;
            bool isOnOurCaravan = __instance.GetCaravan()?.IsPlayerControlled ?? false;

            // Joining anywhere else, such as on the camp map, keeps the record.
            if (!isOnOurMap && !isOnOurCaravan) return;

            var component = KidnappedWorldComponent.Instance;
            if (component == null) return;

            component.UnregisterKidnapping(__instance, rescued: true);
        }
    }
}
