/*
 * After any map finishes initializing, checks whether the map belongs to a world site that a
 * kidnapping record points to and, if so, places that record's captive on the map. The postfix
 * finds the record by site. SpawnKidnappedPawn then picks a cell, spawns the pawn, makes it a
 * prisoner of the site's faction and downs it if it is standing. The cell search tries three tiers
 * in turn: a random standable roofed cell in a room that does not touch the map edge, then
 * widening rings around the map center, then any random cell.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using System.Linq;

namespace Blackout
{
    // Patch to spawn kidnapped pawn on rescue site map as a prisoner
    [HarmonyPatch(typeof(Map), nameof(Map.FinalizeInit))]
    public static class Patch_Map_FinalizeInit
    {
        /// <summary>
        /// Runs after FinalizeInit for every map; maps whose parent is not a Site, or whose site
        /// has no matching record, are left untouched.
        /// </summary>
        static void Postfix(Map __instance)
        {
            // Check if this is a kidnapper camp
            if (__instance.Parent is Site site)
            {
                // Check if there's a kidnapped pawn for this site
                KidnappedPawnData data = KidnapperCampUtility.GetDataForSite(site);
                
                // A record whose pawn is null, or whose pawn the camp's GenStep already placed, is skipped.
                if (data != null && data.pawn != null && !data.pawn.Spawned)
                {
                    Log.Message($"[Kidnapped] Spawning kidnapped pawn {data.pawn.LabelShort} on rescue site map");
                    SpawnKidnappedPawn(__instance, data.pawn, site.Faction);
                }
            }
        }

        private static void SpawnKidnappedPawn(Map map, Pawn pawn, Faction faction)
        {
            // Find a valid spawn location (inside the tent/camp area)
            IntVec3 spawnLoc = FindPrisonerCell(map);
            
            // An invalid cell means no placement; the pawn is left unspawned and only an error is
            // logged.
            if (!spawnLoc.IsValid)
            {
                Log.Error($"[Kidnapped] Could not find valid cell for kidnapped pawn {pawn.LabelShort}");
                return;
            }

            // Spawn the pawn
            GenSpawn.Spawn(pawn, spawnLoc, map);
            
            // Set them as a captured pawn (prisoner status)
            if (faction != null)
            {
                // Prisoner status needs a faction, so on a site with no faction the pawn is
                // spawned with its guest status unchanged.
                pawn.guest.SetGuestStatus(faction, GuestStatus.Prisoner);
            }

            // Make them downed initially (captured state)
            if (!pawn.Downed)
            {
                // DamageUntilDowned keeps adding injuries until the pawn is downed, so the captive
                // cannot walk off before being carried.
                HealthUtility.DamageUntilDowned(pawn);
            }

            Log.Message($"[Kidnapped] Spawned {pawn.LabelShort} as prisoner at {spawnLoc}");
        }

        private static IntVec3 FindPrisonerCell(Map map)
        {
            // Try to find a cell inside the roofed area (the tent)
            var roofedCells = map.AllCells.Where(c => c.Standable(map) && c.Roofed(map) && 
                                                       c.GetRoom(map) != null && 
                                                       !c.GetRoom(map).TouchesMapEdge).ToList();
            
            // Every map cell is scanned to build this set, and each candidate's room is looked up
            // twice in the filter.
            if (roofedCells.Count > 0)
            {
                return roofedCells.RandomElement();
            }

            // Fallback: find any standable cell near center
            IntVec3 center = map.Center;
            // Tries radii 5, 10, and so on up to 45, and stops at the first ring that has any
            // in-bounds standable cell. For example, if the nearest such cell is 8 cells from the
            // center, the radius-5 pass finds nothing and the radius-10 pass returns a random
            // standable cell within 10, which biases the pick toward the center.
            for (int radius = 5; radius < 50; radius += 5)
            {
                var cells = GenRadial.RadialCellsAround(center, radius, true)
                    .Where(c => c.InBounds(map) && c.Standable(map)).ToList();
                
                if (cells.Count > 0)
                {
                    return cells.RandomElement();
                }
            }

            // Ultimate fallback
            return CellFinder.RandomCell(map);
        }
    }
}
