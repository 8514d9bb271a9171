// Stand-in for the game (RimWorld's RimWorld namespace): factions, skills, apparel, guests,
// letters, messages, quests and signals, the game's DefOf classes and its plain pawn and drop-pod
// systems, written from what the mod calls and doing that work plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using Verse;

namespace Verse
{
    /// <summary>
    /// Imitates the game's factions, skills, letters, messages, quests, signals, and pawn and
    /// drop-pod generation with simple in-memory rules, sending notices to the console and to lists
    /// rather than to the screen.
    /// </summary>
    public class DutyDef : Def { }

    /// <summary>One choice of a dialog or choice letter; choosing it runs the action.</summary>
    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaOption(string text) { this.text = text; }
    }

    public struct Signal
    {
        public string tag;
        public Signal(string tag) { this.tag = tag; }
    }

    public class SignalManager
    {
        /// <summary>Hands the signal to every part of every ongoing quest.</summary>
        public void SendSignal(Signal signal)
        {
            foreach (var quest in Find.QuestManager.QuestsListForReading.Where(q => !q.Historical).ToList())
                foreach (var part in quest.PartsListForReading.ToList())
                    part.Notify_QuestSignalReceived(signal);
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>The game only warns here when a DefOf is read before defs load; the start-up fills the fields.</summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class SkillDef : Def { }
    public class LetterDef : Def
    {
        public Type letterClass = typeof(Letter);
    }
    public class MessageTypeDef : Def { }
    public class PawnGroupKindDef : Def { }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool permanentEnemy;
    }

    [DefOf] public static class HediffDefOf { public static HediffDef MissingBodyPart; }
    [DefOf] public static class StatDefOf { public static StatDef ArmorRating_Blunt; }
    [DefOf] public static class ThingDefOf { public static ThingDef Silver; public static ThingDef Human; }
    [DefOf] public static class LetterDefOf { public static LetterDef NegativeEvent, PositiveEvent, Death; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, PositiveEvent; }
    [DefOf] public static class DutyDefOf { public static DutyDef Defend; }
    [DefOf] public static class PawnGroupKindDefOf { public static PawnGroupKindDef Combat; }

    public static class StatExtension
    {
        /// <summary>
        /// Only the def's base value or the stat's default is read here, and applyPostProcess is
        /// ignored; the game's stat worker also applies offsets, factors and post-processing.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true) =>
            thing.def.statBases.FirstOrDefault(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
    }

    public class Faction : ILoadReferenceable
    {
        private static int nextID = 1;
        public FactionDef def;
        public string Name;
        public int loadID = nextID++;
        /// <summary>
        /// Hostility here is a plain symmetric set plus permanentEnemy, with no goodwill, unlike
        /// the game's faction relations.
        /// </summary>
        private readonly HashSet<Faction> hostile = new HashSet<Faction>();

        public Faction(FactionDef def, string name)
        {
            this.def = def;
            Name = name;
        }

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => Name;

        public bool HostileTo(Faction other) =>
            other != null && other != this && (def.permanentEnemy || other.def.permanentEnemy || hostile.Contains(other));

        public void SetHostileTo(Faction other, bool isHostile)
        {
            if (isHostile) { hostile.Add(other); other.hostile.Add(this); }
            else { hostile.Remove(other); other.hostile.Remove(this); }
        }
    }

    public class FactionManager
    {
        public List<Faction> AllFactions = new List<Faction>();
        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.def.isPlayer);
        public void Add(Faction faction) => AllFactions.Add(faction);
        public Faction RandomEnemyFaction() => AllFactions.Where(f => f.HostileTo(OfPlayer)).RandomElement();
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;
        public const int MaxLevel = 20;

        public int Level => levelInt;
        /// <summary>Plain rule: each level takes 1000 XP more than the one before it.</summary>
        public float XpRequiredForLevelUp => 1000f * (levelInt + 1);

        /// <summary>
        /// XP is added as given and direct is ignored: there is no passion or learning-rate factor,
        /// and negative XP never lowers the level, unlike the game.
        /// </summary>
        public void Learn(float xp, bool direct = false)
        {
            xpSinceLastLevel += xp;
            while (levelInt < MaxLevel && xpSinceLastLevel >= XpRequiredForLevelUp)
            {
                xpSinceLastLevel -= XpRequiredForLevelUp;
                levelInt++;
            }
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = DefDatabase<SkillDef>.AllDefs.Select(d => new SkillRecord { def = d }).ToList();
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
    }

    public class Apparel : Thing { }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel = new List<Apparel>();
        public void Wear(Apparel apparel) => WornApparel.Add(apparel);
    }

    public enum GuestStatus { Guest, Prisoner }

    public class Pawn_GuestTracker
    {
        public Faction HostFaction;
        public GuestStatus GuestStatus;
        public bool IsPrisoner => HostFaction != null && GuestStatus == GuestStatus.Prisoner;

        public void SetGuestStatus(Faction newHost, GuestStatus guestStatus = GuestStatus.Guest)
        {
            HostFaction = newHost;
            GuestStatus = guestStatus;
        }
    }

    public class LookTargets
    {
        public List<object> targets = new List<object>();
        public LookTargets(Thing thing) { targets.Add(thing); }
        public LookTargets(WorldObject worldObject) { targets.Add(worldObject); }
    }

    public class Letter : IExposable
    {
        public LetterDef def;
        public string Label;
        public string Text;
        public LookTargets lookTargets;
        public Faction relatedFaction;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref Label, "label");
            Scribe_Values.Look(ref Text, "text");
        }
    }

    public abstract class ChoiceLetter : Letter
    {
        public abstract IEnumerable<DiaOption> Choices { get; }
    }

    public static class LetterMaker
    {
        public static Letter MakeLetter(string label, string text, LetterDef def)
        {
            var letter = (Letter)Activator.CreateInstance(def.letterClass);
            letter.def = def;
            letter.Label = label;
            letter.Text = text;
            return letter;
        }
    }

    public class LetterStack : IExposable
    {
        public List<Letter> LettersListForReading = new List<Letter>();

        public void ExposeData() => Scribe_Collections.Look(ref LettersListForReading, "letters", LookMode.Deep);

        public void ReceiveLetter(Letter let, string debugInfo = null)
        {
            LettersListForReading.Add(let);
            // Here the letter is only listed and printed to the console, rather than shown on
            // screen with a sound.
            Console.WriteLine($"[Letter {let.def}] {let.Label}: {let.Text}");
        }

        public void RemoveLetter(Letter let) => LettersListForReading.Remove(let);

        /// <summary>
        /// This overload always builds a base Letter and ignores the def's letterClass, whereas the
        /// game makes the letter through LetterMaker.
        /// </summary>
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets, Faction relatedFaction = null) =>
            ReceiveLetter(new Letter { def = textLetterDef, Label = label, Text = text, lookTargets = lookTargets, relatedFaction = relatedFaction });
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        public static void Message(string text, MessageTypeDef def)
        {
            Received.Add(text);
            Console.WriteLine($"[Message {def}] {text}");
        }
    }

    public enum QuestEndOutcome { Unknown, Success, Fail }
    public enum QuestState { Ongoing, EndedSuccess, EndedFailed }

    public class Quest : IExposable, ILoadReferenceable
    {
        public int id;
        public string name;
        public QuestState State;
        private List<QuestPart> parts = new List<QuestPart>();

        public List<QuestPart> PartsListForReading => parts;
        public bool Historical => State != QuestState.Ongoing;
        public string GetUniqueLoadID() => "Quest_" + id;

        /// <summary>A new empty quest with the next free id; the caller adds its parts and hands it to the QuestManager.</summary>
        public static Quest MakeRaw() => new Quest { id = Current.Game.questManager.QuestsListForReading.Select(q => q.id + 1).DefaultIfEmpty(1).Max() };

        public void AddPart(QuestPart part)
        {
            part.quest = this;
            parts.Add(part);
        }

        public void End(QuestEndOutcome outcome, bool sendLetter = true)
        {
            // sendLetter is ignored and parts are not cleaned up here, and an Unknown outcome
            // counts as failed, while the game has its own unknown ending state.
            State = outcome == QuestEndOutcome.Success ? QuestState.EndedSuccess : QuestState.EndedFailed;
            Log.Message($"Quest {name} ended: {outcome}");
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref State, "state");
            Scribe_Collections.Look(ref parts, "parts", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) parts.ForEach(p => p.quest = this);
        }
    }

    public class QuestPart : IExposable
    {
        public Quest quest;
        public virtual void Notify_QuestSignalReceived(Signal signal) { }
        public virtual void Notify_PawnKilled(Pawn pawn, DamageInfo? dinfo) { }
        public virtual void ExposeData() { }
    }

    /// <summary>Ends its quest with the outcome when inSignal arrives.</summary>
    public class QuestPart_QuestEnd : QuestPart
    {
        public string inSignal;
        public QuestEndOutcome outcome;

        public override void Notify_QuestSignalReceived(Signal signal)
        {
            if (signal.tag == inSignal) quest.End(outcome);
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref inSignal, "inSignal");
            Scribe_Values.Look(ref outcome, "outcome");
        }
    }

    public class QuestManager : IExposable
    {
        private List<Quest> quests = new List<Quest>();
        public List<Quest> QuestsListForReading => quests;

        public void Add(Quest quest) => quests.Add(quest);

        public void Notify_PawnKilled(Pawn pawn, DamageInfo? dinfo)
        {
            foreach (var quest in quests.Where(q => !q.Historical).ToList())
                foreach (var part in quest.PartsListForReading.ToList())
                    part.Notify_PawnKilled(pawn, dinfo);
        }

        public void ExposeData() => Scribe_Collections.Look(ref quests, "quests", LookMode.Deep);
    }

    public static class StorytellerUtility
    {
        /// <summary>Plain rule: 100 points and 100 more for each colonist on the map.</summary>
        public static float DefaultThreatPointsNow(Map target) =>
            target == null ? 100f : 100f + 100f * target.mapPawns.AllPawnsSpawned.Count(p => p.IsColonist);
    }

    public class PawnGroupMakerParms
    {
        public PawnGroupKindDef groupKind;
        public int tile;
        public Faction faction;
        public float points;
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(string name, Faction faction) => new Pawn(ThingDefOf.Human, name, faction);
    }

    public static class PawnGroupMakerUtility
    {
        /// <summary>Plain version: one fighter of the faction per 100 points, at least one.</summary>
        public static IEnumerable<Pawn> GeneratePawns(PawnGroupMakerParms parms, bool warnOnZeroResults = true)
        {
            int count = Math.Max(1, (int)(parms.points / 100f));
            for (int i = 0; i < count; i++)
                yield return PawnGenerator.GeneratePawn($"{parms.faction.Name} fighter {i + 1}", parms.faction);
        }
    }

    public static class DropCellFinder
    {
        public static IntVec3 RandomDropSpot(Map map)
        {
            for (int i = 0; i < 1000; i++)
            {
                var cell = CellFinder.RandomCell(map);
                if (cell.Standable(map) && !cell.Roofed(map)) return cell;
            }
            return map.Center;
        }
    }

    public static class DropPodUtility
    {
        /// <summary>Plain version: the things land at once on standable cells around the centre.</summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110,
            bool canInstaDropDuringInit = false, bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true)
        {
            var cells = GenRadial.RadialCellsAround(dropCenter, 8f, true).Where(c => c.Standable(map)).ToList();
            foreach (var thing in things)
            {
                GenSpawn.Spawn(thing, cells.Count > 0 ? cells.RandomElement() : dropCenter, map);
            }
        }
    }
}
