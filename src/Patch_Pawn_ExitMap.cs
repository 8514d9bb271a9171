/*
 * Registers a player pawn as kidnapped when a hostile pawn carrying it leaves the map. Before
 * ExitMap runs, the carried pawn and the carrier's faction are stored in Harmony's __state.
 * Afterwards that pair is handed to KidnappedWorldComponent.RegisterKidnapping, and when no pair
 * was stored nothing happens.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace Blackout
{
    /// <summary>
    /// Patch to detect when a player pawn is carried off the map by a hostile faction.
    /// Uses prefix/postfix approach to capture state before the pawn leaves.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.ExitMap))]
    public static class Patch_Pawn_ExitMap
    {
        /// <summary>
        /// Prefix runs BEFORE Pawn.ExitMap(), when carryTracker still has contents.
        /// </summary>
        static void Prefix(Pawn __instance, out (Pawn carried, Faction kidnapper)? __state)
        {
            // A null state tells the postfix to skip.
            __state = null;

            if (__instance == null || __instance.Dead)
            {
                return;
            }

            // Only carriers whose faction is hostile to the player count; neutral or factionless
            // carriers are ignored.
            if (__instance.Faction == null || !__instance.Faction.HostileTo(Faction.OfPlayer))
            {
                return;
            }

            Pawn carriedPawn = __instance.carryTracker?.CarriedThing as Pawn;
            if (carriedPawn != null)
            {
                // Any player-faction pawn qualifies, not only colonists, so a carried tamed animal
                // is registered too.
                if (carriedPawn.IsColonist || carriedPawn.Faction == Faction.OfPlayer)
                {
                    Log.Message($"[Kidnapped] Prefix: Detected {__instance.LabelShort} carrying {carriedPawn.LabelShort}");
                    __state = (carriedPawn, __instance.Faction);
                }
            }
        }

        /// <summary>
        /// Postfix runs AFTER ExitMap(), when the carried pawn may have been destroyed/deleted.
        /// </summary>
        static void Postfix((Pawn, Faction)? __state)
        {
            if (__state == null)
                return;

            // Both elements were set together in the prefix, so neither is null here.
            var (kidnappedPawn, kidnapper) = __state.Value;

            Log.Message($"[Kidnapped] Postfix: Processing kidnapping of {kidnappedPawn.LabelShort}");

            HandleKidnapping(kidnappedPawn, kidnapper);
        }

        private static void HandleKidnapping(Pawn kidnappedPawn, Faction kidnapper)
        {
            // Instance is null when no world is loaded.
            var component = KidnappedWorldComponent.Instance;
            if (component == null)
            {
                Log.Error("[Kidnapped] Could not find KidnappedWorldComponent!");
                return;
            }

            component.RegisterKidnapping(kidnappedPawn, kidnapper);
        }
    }
}
