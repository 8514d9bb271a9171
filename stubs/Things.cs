// Stand-in for the game (RimWorld's Verse assembly): things, pawns and their trackers, hediffs,
// damage and its workers, written from what the mod calls and doing that work plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>
    /// Imitates the game's things, pawns, health, hediffs, damage and carrying with plain rules,
    /// such as damage without armor and deaths without corpses.
    /// </summary>
    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum DestroyMode { Vanish, KillFinalize }

    public class Thing : ILoadReferenceable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public IntVec3 Position = IntVec3.Invalid;
        public bool Destroyed;
        private Map map;
        protected Faction factionInt;

        public Map Map => map;
        public bool Spawned => map != null;
        public Faction Faction => factionInt;
        public virtual string LabelShort => def?.label ?? def?.defName;
        public virtual float MarketValue => def.BaseMarketValue;
        public virtual string GetUniqueLoadID() => "Thing_" + def?.defName + thingIDNumber;
        public override string ToString() => LabelShort;

        public virtual void SpawnSetup(Map map, IntVec3 cell)
        {
            this.map = map;
            Position = cell;
            map.things.Add(this);
        }

        public virtual void DeSpawn()
        {
            map?.things.Remove(this);
            map = null;
        }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            stackCount -= count;
            return new Thing { def = def, stackCount = count };
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            if (Destroyed) return new DamageWorker.DamageResult();
            return dinfo.Def.Worker.Apply(dinfo, this);
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def) =>
            def.thingClass != null ? (Thing)Activator.CreateInstance(def.thingClass) : new Thing { def = def };
    }

    public static class Gen
    {
        public static bool IsHashIntervalTick(this Thing thing, int interval) =>
            (Find.TickManager.TicksGame + thing.thingIDNumber) % interval == 0;
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            if (newThing.Spawned) newThing.DeSpawn();
            newThing.SpawnSetup(map, loc);
            return newThing;
        }
    }

    public class Pawn : Thing
    {
        public string Name;
        public bool dead;
        public Pawn_HealthTracker health;
        public Pawn_SkillTracker skills;
        public Pawn_ApparelTracker apparel;
        public Pawn_CarryTracker carryTracker;
        public Pawn_GuestTracker guest;
        public Pawn_MindState mindState = new Pawn_MindState();

        public Pawn(ThingDef def, string name, Faction faction)
        {
            this.def = def;
            Name = name;
            factionInt = faction;
            health = new Pawn_HealthTracker(this);
            skills = def.race.Humanlike ? new Pawn_SkillTracker() : null;
            apparel = def.race.Humanlike ? new Pawn_ApparelTracker() : null;
            carryTracker = new Pawn_CarryTracker(this);
            guest = new Pawn_GuestTracker();
            Current.Game.pawns.Add(this);
        }

        public RaceProperties RaceProps => def.race;
        public bool Dead => dead;
        public bool Downed => !dead && health.Downed;
        public bool IsColonist => Faction != null && Faction == Faction.OfPlayer && RaceProps.Humanlike && !guest.IsPrisoner;
        public override string LabelShort => Name;

        public override void DeSpawn()
        {
            carryTracker.CarriedThing?.DeSpawn();
            base.DeSpawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaction(Faction newFaction, Pawn recruiter = null)
        {
            factionInt = newFaction;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // The carried thing is only cleared from the hands and the pawn stays spawned; the
            // game drops what the pawn carries and leaves a corpse.
            if (dead) return;
            dead = true;
            carryTracker.CarriedThing = null;
            Find.QuestManager.Notify_PawnKilled(this, dinfo);
        }

        /// <summary>Leaves the map with whatever is carried; both become world pawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitMap(bool allowedToJoinOrCreateCaravan = true)
        {
            // Both are only despawned and allowedToJoinOrCreateCaravan is ignored; in the game the
            // leaving pawn goes to the world pawns or a caravan.
            Thing carried = carryTracker.CarriedThing;
            carryTracker.CarriedThing = null;
            if (carried != null && carried.Spawned) carried.DeSpawn();
            if (Spawned) DeSpawn();
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        /// <summary>Consciousness from the current stages' offsets and caps, 1 when nothing lowers it.</summary>
        public float Consciousness
        {
            get
            {
                var mods = hediffSet.hediffs.Select(h => h.CurStage).Where(s => s != null)
                    .SelectMany(s => s.capMods).Where(m => m.capacity == "Consciousness").ToList();
                float level = 1f + mods.Sum(m => m.offset);
                return mods.Aggregate(Math.Max(level, 0f), (l, m) => Math.Min(l, m.setMax));
            }
        }

        public float Pain => hediffSet.hediffs.Sum(h => h.Severity * h.def.painPerSeverity + (h.CurStage?.painOffset ?? 0f));
        /// <summary>
        /// Only hediff stages and pain decide this here; the game also downs a pawn that cannot
        /// move.
        /// </summary>
        public bool Downed => Consciousness < 0.3f || Pain >= 0.8f;

        public void AddHediff(Hediff hediff)
        {
            // The hediff is appended as is, with no merging into a same-def hediff and no downing
            // or death check, both of which the game does.
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        public void HealthTick()
        {
            if (pawn.Dead) return;
            foreach (Hediff hediff in hediffSet.hediffs.ToList())
            {
                if (!hediffSet.hediffs.Contains(hediff)) continue;
                hediff.Tick();
                if (hediff.ShouldRemove) RemoveHediff(hediff);
            }
        }
    }

    public class HediffSet
    {
        private readonly Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);

        public IEnumerable<BodyPartRecord> GetNotMissingParts()
        {
            var missing = hediffs.Where(h => h.def == HediffDefOf.MissingBodyPart).Select(h => h.Part).ToList();
            return Walk(pawn.RaceProps.body.corePart);

            IEnumerable<BodyPartRecord> Walk(BodyPartRecord part)
            {
                if (missing.Contains(part)) yield break;
                yield return part;
                foreach (var child in part.parts.SelectMany(Walk)) yield return child;
            }
        }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        protected float severityInt;
        public BodyPartRecord Part { get; set; }

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = Math.Min(Math.Max(value, 0f), def.maxSeverity);
        }

        public HediffStage CurStage => def.stages.LastOrDefault(s => s.minSeverity <= Severity);
        public virtual bool ShouldRemove => false;
        public virtual void Tick() { }
        public override string ToString() => $"{def.defName} {Severity:F2}" + (Part != null ? $" on {Part}" : "");
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();
        public override bool ShouldRemove => comps.Any(c => c.CompShouldRemove);

        public override void Tick()
        {
            base.Tick();
            foreach (var comp in comps) comp.CompPostTick();
        }
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public virtual bool CompShouldRemove => false;
        public virtual void CompPostMake() { }
        public virtual void CompPostTick() { }
    }

    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        public int disappearsAfterTicks;
        public HediffCompProperties_Disappears() { compClass = typeof(HediffComp_Disappears); }
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
        public override bool CompShouldRemove => ticksToDisappear <= 0;
        /// <summary>
        /// The countdown starts at this exact value, where the game draws it from a range.
        /// </summary>
        public override void CompPostMake() => ticksToDisappear = ((HediffCompProperties_Disappears)props).disappearsAfterTicks;
        public override void CompPostTick() => ticksToDisappear--;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            if (hediff is HediffWithComps withComps)
            {
                foreach (var props in def.comps)
                {
                    var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                    comp.parent = withComps;
                    comp.props = props;
                    comp.CompPostMake();
                    withComps.comps.Add(comp);
                }
            }
            return hediff;
        }
    }

    public static class HealthUtility
    {
        /// <summary>Plain version: blunt hits on random parts until the pawn is downed.</summary>
        public static void DamageUntilDowned(Pawn p, bool allowBleedingWounds = true)
        {
            var blunt = DefDatabase<DamageDef>.GetNamed("Blunt");
            for (int i = 0; i < 100 && !p.Downed && !p.Dead; i++)
            {
                p.TakeDamage(new DamageInfo(blunt, 10f));
            }
        }
    }

    public struct DamageInfo
    {
        public DamageDef Def { get; }
        public float Amount { get; private set; }
        public float ArmorPenetrationInt { get; }
        public BodyPartRecord HitPart { get; }

        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, BodyPartRecord hitPart = null)
        {
            Def = def;
            Amount = amount;
            ArmorPenetrationInt = armorPenetration;
            HitPart = hitPart;
        }

        public void SetAmount(float newAmount) => Amount = newAmount;
    }

    public class DamageWorker
    {
        public DamageDef def;

        public class DamageResult
        {
            public bool diminished;
            public float totalDamageDealt;
        }

        public virtual DamageResult Apply(DamageInfo dinfo, Thing victim) => new DamageResult();
    }

    public class DamageWorker_AddInjury : DamageWorker
    {
        public override DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            var result = new DamageResult();
            if (thing is Pawn pawn && !pawn.Dead) ApplyDamageToPart(dinfo, pawn, result);
            return result;
        }

        /// <summary>Adds the damage def's injury to the hit part (or a random part) with the amount as severity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ApplyDamageToPart(DamageInfo dinfo, Pawn pawn, DamageResult result)
        {
            // No armor reduction applies and every part not missing is equally likely; the game
            // reduces damage by armor and weights parts by coverage.
            BodyPartRecord part = dinfo.HitPart ?? pawn.health.hediffSet.GetNotMissingParts().RandomElement();
            Hediff injury = HediffMaker.MakeHediff(dinfo.Def.hediff, pawn, part);
            injury.Severity = dinfo.Amount;
            pawn.health.AddHediff(injury);
            result.totalDamageDealt += dinfo.Amount;
        }
    }

    public class Pawn_CarryTracker
    {
        public Pawn pawn;
        public Thing CarriedThing;

        public Pawn_CarryTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Takes the thing off the map into the carrier's hands; returns how many were taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TryStartCarry(Thing item, int count, bool reserve = true)
        {
            if (CarriedThing != null || pawn.Dead || count <= 0) return 0;
            if (item.Spawned) item.DeSpawn();
            // The whole item is held even when count is smaller, though the return is capped at
            // count, so a stack of 75 asked for 30 gives 30; the game splits off only count.
            CarriedThing = item;
            return Math.Min(count, item.stackCount);
        }
    }

    public class Pawn_MindState
    {
        public PawnDuty duty;
    }

    public class PawnDuty
    {
        public DutyDef def;
        public IntVec3 focus;
        public float radius;

        public PawnDuty(DutyDef def, IntVec3 focus, float radius)
        {
            this.def = def;
            this.focus = focus;
            this.radius = radius;
        }
    }

    public class GenStepDef : Def
    {
        public GenStep genStep;
        public float order;
        public SitePartDef linkWithSite;
    }

    public struct GenStepParams { }

    public abstract class GenStep
    {
        public abstract int SeedPart { get; }
        public abstract void Generate(Map map, GenStepParams parms);
    }
}
