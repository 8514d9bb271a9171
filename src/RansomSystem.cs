/*
 * Decides when a kidnapping record gets a ransom offer and carries out the payment.
 * CheckAndSendRansomLetter skips permanent enemies and waits 3 days for hostile or 2 for
 * non-hostile kidnappers. It then fixes the price, flags the record and sends the letter. Payment
 * counts silver on one player home map, refuses if there is not enough, destroys that amount
 * across stacks, then returns the pawn to the player faction by drop pod and unregisters the
 * kidnapping.
 */
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using System.Linq;

namespace Blackout
{
    // Ransom negotiation system for kidnapped pawns
    // Pawns from hostile factions (pirates, mechanoids) are challenging to rescue
    // Raiders/unions can be negotiated with via ransom
    public static partial class RansomSystem
    {
        private const int RansomDelay_Hostile = 3; // Days before hostile factions demand ransom
        private const int RansomDelay_Neutral = 2; // Days before neutral/raider factions
        private const float RansomMultiplier_Hostile = 2.5f; // Hostile factions demand more
        private const float RansomMultiplier_Neutral = 1.5f;
        private const float RansomPerDay = 150f; // Additional silver per day held

        /// <summary>
        /// Can be called repeatedly; once RansomLetterSent is true it returns at once, so the price
        /// is fixed at the first call that passes the day check.
        /// </summary>
        public static void CheckAndSendRansomLetter(KidnappedPawnData data)
        {
            if (data == null || data.pawn == null || data.RansomLetterSent)
                return;

            // A null kidnapping faction passes this check through the ?. and is treated as
            // non-hostile below.
            if (data.kidnappingFaction?.def.permanentEnemy == true)
                return; // Pirates/mechanoids don't negotiate

            int daysHeld = data.DaysHeld;
            bool hostile = data.kidnappingFaction?.HostileTo(Faction.OfPlayer) == true;
            
            int minDays = hostile ? RansomDelay_Hostile : RansomDelay_Neutral;
            if (daysHeld < minDays)
                return;

            int ransomPrice = CalculateRansomPrice(data, hostile);
            data.RansomPrice = ransomPrice;
            data.RansomLetterSent = true;

            SendRansomLetter(data, ransomPrice);
        }

        /// <summary>
        /// For example, with a market value of 1000 held 4 days: hostile gives 1000×2.5 + 4×150 =
        /// 3100, and non-hostile gives 1000×1.5 + 600 = 2100. The int cast drops any fraction.
        /// </summary>
        public static int CalculateRansomPrice(KidnappedPawnData data, bool hostile)
        {
            float marketValue = data.pawn.MarketValue;
            float multiplier = hostile ? RansomMultiplier_Hostile : RansomMultiplier_Neutral;
            float daysHeldSurcharge = data.DaysHeld * RansomPerDay;
            
            return (int)(marketValue * multiplier + daysHeldSurcharge);
        }

        /// <summary>
        /// Only silver on the single map from Find.AnyPlayerHomeMap counts. All checks run before
        /// any silver is removed, so a refused payment changes nothing.
        /// </summary>
        private static void ExecuteRansomPayment(KidnappedPawnData data, int price)
        {
            // Must have an active play map
            Map map = Find.AnyPlayerHomeMap;
            if (map == null)
            {
                Messages.Message("RansomNoMap".Translate(), MessageTypeDefOf.RejectInput);
                return;
            }

            // Count silver on the map
            int silverOnMap = CountSilverOnMap(map);
            if (silverOnMap < price)
            {
                Messages.Message("RansomNotEnoughSilver".Translate(price, silverOnMap), MessageTypeDefOf.RejectInput);
                return;
            }

            // Deduct silver
            DeductSilver(map, price);

            // Release the pawn
            ReleaseKidnappedPawn(data, map);

            Messages.Message("RansomPaid".Translate(data.pawn.Named("PAWN"), price), MessageTypeDefOf.PositiveEvent);
            Log.Message($"[Blackout] Ransom paid for {data.pawn.LabelShort}. {price} silver deducted.");
        }

        /// <summary>
        /// Faction and guest status are cleared before the drop pod lands, and the kidnapping is
        /// unregistered with rescued true, as in the carry rescue.
        /// </summary>
        private static void ReleaseKidnappedPawn(KidnappedPawnData data, Map map)
        {
            Pawn pawn = data.pawn;
            
            // Set faction
            pawn.SetFaction(Faction.OfPlayer);
            if (pawn.guest != null)
            {
                pawn.guest.SetGuestStatus(null);
            }

            // Drop the pawn in by pod at a random drop spot
            IntVec3 spawnCell = DropCellFinder.RandomDropSpot(map);
            var pawns = new System.Collections.Generic.List<Thing> { pawn };
            DropPodUtility.DropThingsNear(
                spawnCell,
                map,
                pawns,
                110,
                false,
                false,
                true,
                true
            );

            // Unregister from kidnapping system
            KidnappedWorldComponent.Instance?.UnregisterKidnapping(pawn, rescued: true);

            // Send notification
            Find.LetterStack.ReceiveLetter(
                "LetterLabelPawnRescued".Translate(),
                "LetterPawnRescuedRansom".Translate(pawn.Named("PAWN")),
                LetterDefOf.PositiveEvent,
                new LookTargets(pawn)
            );
        }

        /// <summary>
        /// Adds up stackCount over every silver thing the map's lister tracks, wherever it lies on
        /// that map.
        /// </summary>
        private static int CountSilverOnMap(Map map)
        {
            int silver = 0;
            foreach (Thing thing in map.listerThings.ThingsOfDef(ThingDefOf.Silver))
            {
                silver += thing.stackCount;
            }
            return silver;
        }

        private static void DeductSilver(Map map, int amount)
        {
            int remaining = amount;
            // Iterates a copy, because destroying stacks changes the lister's collection.
            foreach (Thing thing in map.listerThings.ThingsOfDef(ThingDefOf.Silver).ToList())
            {
                if (remaining <= 0) break;
                
                // For example, with a price of 250 and stacks of 100 and 300: the first stack is
                // taken whole (150 left to pay), then 150 is split from the second, leaving it at
                // 150.
                int toDeduct = Mathf.Min(thing.stackCount, remaining);
                // The split-off part is destroyed with Vanish, leaving no drop or leavings.
                thing.SplitOff(toDeduct).Destroy(DestroyMode.Vanish);
                remaining -= toDeduct;
            }
        }
    }
}
