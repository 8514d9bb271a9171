/*
 * When a player-faction pawn successfully starts carrying a pawn that the world component holds a
 * kidnapping record for, the carried pawn joins the player faction, loses its guest status and is
 * unregistered as a rescue. Each check returns early on failure, so carrying ordinary items or
 * unrecorded pawns changes nothing.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace Blackout
{
    // Patch to detect when player world pawn rescues a kidnapped pawn on the map
    [HarmonyPatch(typeof(Pawn_CarryTracker), nameof(Pawn_CarryTracker.TryStartCarry), new System.Type[] { typeof(Thing), typeof(int), typeof(bool) })]
    public static class Patch_CarryTracker_RescueKidnapped
    {
        // __result is the count actually picked up, so zero or less means the carry failed and no
        // rescue happens.
        static void Postfix(Pawn_CarryTracker __instance, Thing item, int __result)
        {
            // __result > 0 means successfully started carrying
            if (__result <= 0)
                return;

            Pawn carrier = __instance.pawn;
            
            // Check if carrier is a player pawn
            if (carrier == null || carrier.Faction != Faction.OfPlayer)
                return;

            // Check if carried item is a pawn that's kidnapped
            if (item is Pawn kidnappedPawn)
            {
                KidnappedWorldComponent kidnappedManager = KidnappedWorldComponent.Instance;
                if (kidnappedManager == null) return;

                // Only pawns with a record count; carrying any other downed or captive pawn is
                // left to normal game behavior.
                KidnappedPawnData data = kidnappedManager.GetKidnappedData(kidnappedPawn);
                if (data == null) 
                    return;

                Log.Message($"[Kidnapped] {carrier.LabelShort} is rescuing {kidnappedPawn.LabelShort}!");
                
                // Rescue the pawn
                kidnappedPawn.SetFaction(Faction.OfPlayer);
                if (kidnappedPawn.guest != null)
                {
                    // Passing null clears the prisoner status that the captive was given when it
                    // was spawned on the camp map.
                    kidnappedPawn.guest.SetGuestStatus(null);
                }
                
                // Unregister from kidnapping system
                kidnappedManager.UnregisterKidnapping(kidnappedPawn, rescued: true);
            }
        }
    }
}
