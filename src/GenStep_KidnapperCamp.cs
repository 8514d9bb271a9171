/*
 * Builds the enemy camp map for a rescue site. It finds a 40-cell square near the map centre, has
 * BaseGen lay out a settlement there for the site's faction, spawns a combat group that guards the
 * map centre, and then places the pawn linked to the site as that faction's prisoner. Threat
 * points come from the site, or from the default threat of a player home map when the site has
 * none. LordJob_DefendBase and LordToil_DefendBase give each spawned defender a defend duty around
 * the map centre.
 */
using RimWorld;
using RimWorld.BaseGen;
using RimWorld.Planet;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI.Group;

namespace Blackout
{
    public class GenStep_KidnapperCamp : GenStep
    {
        /// <summary>
        /// Fixed value mixed into the map seed for this step's random choices.
        /// </summary>
        public override int SeedPart => 341562839;

        public override void Generate(Map map, GenStepParams parms)
        {
            Site site = map.Parent as Site;
            if (site == null)
            {
                Log.Error("[Kidnapped] GenStep_KidnapperCamp: Map parent is not a Site");
                return;
            }

            Pawn kidnappedPawn = KidnapperCampUtility.GetKidnappedPawnForSite(site);
            // Falls back to a random enemy faction when the site has none.
            Faction kidnapper = site.Faction ?? Find.FactionManager.RandomEnemyFaction();

            float threatPoints = site.desiredThreatPoints;
            if (threatPoints <= 0f)
            {
                // Zero or negative site points are replaced by the current default threat for a
                // player home map.
                threatPoints = StorytellerUtility.DefaultThreatPointsNow(Find.AnyPlayerHomeMap);
            }

            CellRect baseRect = FindBaseLocation(map);

            ResolveParams resolveParams = new ResolveParams
            {
                rect = baseRect,
                faction = kidnapper,
                threatPoints = threatPoints,
                settlementPawnGroupPoints = threatPoints
            };

            // BaseGen reads these global settings during Generate, so they must be set before the
            // symbol stack is resolved.
            BaseGen.globalSettings.map = map;
            BaseGen.globalSettings.minBuildings = 2;
            BaseGen.globalSettings.minBarracks = 1;

            BaseGen.symbolStack.Push("settlement", resolveParams);
            BaseGen.Generate();

            SpawnDefenders(map, kidnapper, threatPoints);

            // With no pawn tied to the site, the camp and defenders are still built.
            if (kidnappedPawn != null)
            {
                SpawnKidnappedPawn(map, kidnappedPawn, kidnapper, baseRect);
            }
        }

        private CellRect FindBaseLocation(Map map)
        {
            // Clipping at the map edge can make the returned rect smaller than 40×40.
            int size = 40;
            IntVec3 center = map.Center;

            for (int i = 0; i < 50; i++)
            {
                // Candidate centres are moved up to 20 cells from the map centre on each axis.
                CellRect rect = CellRect.CenteredOn(center + new IntVec3(Rand.RangeInclusive(-20, 20), 0, Rand.RangeInclusive(-20, 20)), size, size);
                rect = rect.ClipInsideMap(map);
                
                // The whole area must be standable; if none of the 50 tries passes, the centred
                // rect is used without any check.
                if (IsAreaClear(map, rect))
                {
                    return rect;
                }
            }

            return CellRect.CenteredOn(center, size, size).ClipInsideMap(map);
        }

        private bool IsAreaClear(Map map, CellRect rect)
        {
            foreach (IntVec3 c in rect)
            {
                // A single blocked cell rejects the whole area.
                if (!c.InBounds(map)) return false;
                if (!c.Standable(map)) return false;
            }
            return true;
        }

        private void SpawnDefenders(Map map, Faction faction, float points)
        {
            PawnGroupMakerParms groupParms = new PawnGroupMakerParms
            {
                groupKind = PawnGroupKindDefOf.Combat,
                tile = map.Tile,
                faction = faction,
                points = points
            };

            // Each defender gets its own lord, so the defenders act separately rather than as one
            // group, and all of them defend the map centre rather than the base rect's centre.
            List<Pawn> defenders = PawnGroupMakerUtility.GeneratePawns(groupParms).ToList();
            foreach (Pawn defender in defenders)
            {
                IntVec3 spawnCell = FindSpawnCell(map);
                if (spawnCell.IsValid)
                {
                    GenSpawn.Spawn(defender, spawnCell, map);
                    LordMaker.MakeNewLord(faction, new LordJob_DefendBase(faction, map.Center), map, new List<Pawn> { defender });
                }
            }
        }

        private void SpawnKidnappedPawn(Map map, Pawn pawn, Faction faction, CellRect baseRect)
        {
            // Prefers an enclosed roofed cell inside the base, then any standable base cell, then
            // a random cell anywhere on the map.
            IntVec3 spawnCell = FindPrisonerCell(map, baseRect);
            if (!spawnCell.IsValid)
            {
                spawnCell = FindSpawnCell(map);
            }

            if (!spawnCell.IsValid)
            {
                Log.Error("[Kidnapped] Could not find valid cell for kidnapped pawn");
                return;
            }

            GenSpawn.Spawn(pawn, spawnCell, map);
            // The pawn is held as a prisoner of the kidnapping faction, not of the player.
            pawn.guest.SetGuestStatus(faction, GuestStatus.Prisoner);

            // Half the time the captive is also damaged until downed.
            if (Rand.Chance(0.5f))
            {
                HealthUtility.DamageUntilDowned(pawn);
            }

            Log.Message($"[Kidnapped] Spawned {pawn.LabelShort} as prisoner at {spawnCell}");
        }

        private IntVec3 FindPrisonerCell(Map map, CellRect baseRect)
        {
            // First pass: roofed cells in a room that does not touch the map edge, that is, cells
            // inside a building.
            List<IntVec3> candidates = baseRect.Cells.Where(c => 
                c.InBounds(map) && 
                c.Standable(map) &&
                c.Roofed(map) &&
                c.GetRoom(map) != null &&
                !c.GetRoom(map).TouchesMapEdge
            ).ToList();

            if (candidates.Count > 0)
            {
                return candidates.RandomElement();
            }

            candidates = baseRect.Cells.Where(c => 
                c.InBounds(map) && 
                c.Standable(map)
            ).ToList();

            if (candidates.Count > 0)
            {
                return candidates.RandomElement();
            }

            return IntVec3.Invalid;
        }

        private IntVec3 FindSpawnCell(Map map)
        {
            // Makes up to 100 random tries for a standable, unfogged cell; after that the map
            // centre is returned without a check.
            for (int i = 0; i < 100; i++)
            {
                IntVec3 cell = CellFinder.RandomCell(map);
                if (cell.Standable(map) && !cell.Fogged(map))
                {
                    return cell;
                }
            }
            return map.Center;
        }
    }

    public class LordJob_DefendBase : LordJob
    {
        private Faction faction;
        private IntVec3 baseCenter;

        /// <summary>
        /// Parameterless constructor used when the job is loaded from a save.
        /// </summary>
        public LordJob_DefendBase() { }

        public LordJob_DefendBase(Faction faction, IntVec3 baseCenter)
        {
            this.faction = faction;
            this.baseCenter = baseCenter;
        }

        /// <summary>
        /// Single-toil graph with no transitions, so defenders stay in the defend toil.
        /// </summary>
        public override StateGraph CreateGraph()
        {
            StateGraph graph = new StateGraph();
            LordToil_DefendBase defendToil = new LordToil_DefendBase(baseCenter);
            graph.AddToil(defendToil);
            graph.StartingToil = defendToil;
            return graph;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref faction, "faction");
            // The centre is saved with the job because CreateGraph reads it to build the toil.
            Scribe_Values.Look(ref baseCenter, "baseCenter");
        }
    }

    public class LordToil_DefendBase : LordToil
    {
        private IntVec3 baseCenter;

        public LordToil_DefendBase() { }

        public LordToil_DefendBase(IntVec3 baseCenter)
        {
            this.baseCenter = baseCenter;
        }

        public override void UpdateAllDuties()
        {
            foreach (Pawn pawn in lord.ownedPawns)
            {
                // Defend duty within 30 cells of the centre, assigned to every pawn the lord owns
                // each time duties are updated.
                pawn.mindState.duty = new PawnDuty(DutyDefOf.Defend, baseCenter, 30f);
            }
        }
    }
}
