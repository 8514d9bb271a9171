/*
 * Keeps the world-wide saved list of kidnapped colonists and runs their captivity. The ExitMap
 * patch registers a kidnapping, which adds a record and starts a rescue quest; the Kill and
 * SetFaction patches unregister it. Once per in-game day the tick drops invalid records, applies
 * torture effects and ransom checks to the rest, and ends the quest and site for any pawn that has
 * died.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    public class KidnappedWorldComponent : WorldComponent
    {
        private List<KidnappedPawnData> kidnappedPawns = new List<KidnappedPawnData>();

        /// <summary>
        /// One in-game day.
        /// </summary>
        private const int TortureCheckInterval = GenDate.TicksPerDay;

        public KidnappedWorldComponent(World world) : base(world)
        {
        }

        public List<KidnappedPawnData> KidnappedPawns => this.kidnappedPawns;

        /// <summary>
        /// Null when no world is loaded.
        /// </summary>
        public static KidnappedWorldComponent Instance => Find.World?.GetComponent<KidnappedWorldComponent>();

        public void RegisterKidnapping(Pawn pawn, Faction kidnapper)
        {
            if (pawn == null || kidnapper == null)
            {
                return;
            }

            // Registering the same pawn twice only logs a warning and creates no second record.
            if (this.kidnappedPawns.Any(k => k.pawn == pawn))
            {
                Log.Warning($"[Blackout] {pawn.LabelShort} already tracked as kidnapped.");
                return;
            }

            var kidnapData = new KidnappedPawnData(pawn, kidnapper);
            this.kidnappedPawns.Add(kidnapData);

            Log.Message($"[Blackout] {pawn.LabelShort} kidnapped by {kidnapper.Name}.");

            QuestUtility.GenerateRescueQuest(kidnapData);
        }

        public void UnregisterKidnapping(Pawn pawn, bool rescued)
        {
            var data = this.kidnappedPawns.FirstOrDefault(k => k.pawn == pawn);
            if (data == null)
            {
                return;
            }

            this.kidnappedPawns.Remove(data);
            Log.Message($"[Blackout] {pawn.LabelShort} {(rescued ? "rescued" : "removed from tracking")}.");
            // The site is removed only when no colonist is spawned on its map; the quest is not
            // ended here.
            if (data.rescueSite != null && data.rescueSite.Spawned)
            {
                if (!(data.rescueSite.HasMap && data.rescueSite.Map.mapPawns.AnyColonistSpawned))
                {
                    Find.WorldObjects.Remove(data.rescueSite);
                }
            }
        }

        public KidnappedPawnData GetKidnappedData(Pawn pawn)
        {
            return this.kidnappedPawns.FirstOrDefault(k => k.pawn == pawn);
        }

        public List<KidnappedPawnData> GetKidnappedByFaction(Faction faction)
        {
            return this.kidnappedPawns.Where(k => k.kidnappingFaction == faction).ToList();
        }

        public override void WorldComponentTick()
        {
            base.WorldComponentTick();
            // Runs only on ticks that are whole days.
            if (Find.TickManager.TicksGame % TortureCheckInterval != 0)
            {
                return;
            }

            // Removals are collected and applied after the loop so the list is not changed while
            // it is being enumerated.
            List<KidnappedPawnData> toRemove = new List<KidnappedPawnData>();

            foreach (var data in this.kidnappedPawns)
            {
                if (!data.IsValid)
                {
                    toRemove.Add(data);
                    continue;
                }

                TortureManager.ApplyTortureEffects(data);
                RansomSystem.CheckAndSendRansomLetter(data);

                // Checked again after the effects, which may have killed the pawn; such records
                // are removed and the death is reported.
                if (data.pawn.Dead)
                {
                    toRemove.Add(data);
                    HandlePawnDeathInCaptivity(data);
                }
            }

            foreach (var data in toRemove)
            {
                this.kidnappedPawns.Remove(data);
            }
        }

        private void HandlePawnDeathInCaptivity(KidnappedPawnData data)
        {
            Find.LetterStack.ReceiveLetter(
                LetterMaker.MakeLetter("LetterLabelKidnappedDied".Translate(),
                    "LetterKidnappedDied".Translate(data.pawn.Named("PAWN"), data.kidnappingFaction.Named("FACTION")),
                    LetterDefOf.Death),
                null);

            if (data.rescueQuest != null && !data.rescueQuest.Historical)
            {
                // The quest is failed only if it has not already ended.
                data.rescueQuest.End(QuestEndOutcome.Fail, false);
            }

            if (data.rescueSite != null && data.rescueSite.Spawned)
            {
                Find.WorldObjects.Remove(data.rescueSite);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref kidnappedPawns, "kidnappedPawns", LookMode.Deep);

            // After load, a missing list is replaced and records whose pawn reference did not
            // resolve are discarded.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (this.kidnappedPawns == null)
                {
                    this.kidnappedPawns = new List<KidnappedPawnData>();
                }

                this.kidnappedPawns.RemoveAll(k => k == null || k.pawn == null);
            }
        }
    }
}
