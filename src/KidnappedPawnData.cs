/*
 * Save-game record for one colonist held by an enemy faction. KidnappedWorldComponent creates it
 * when a kidnapping is registered and passes it to the rescue quest, torture and ransom code. The
 * parameterless constructor serves loading, where ExposeData fills the fields. IsValid fails once
 * the pawn is dead or the faction reference is lost.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    /// <summary>
    /// Data structure for tracking kidnapped pawns
    /// </summary>
    public class KidnappedPawnData : IExposable
    {
        public Pawn pawn;
        public Faction kidnappingFaction;
        public int tickKidnapped;
        /// <summary>
        /// Starts at the kidnap tick.
        /// </summary>
        public int lastTortureTick;
        public Site rescueSite;
        public Quest rescueQuest;
        public bool RansomLetterSent;
        public int RansomPrice;


        public KidnappedPawnData() { }

        public KidnappedPawnData(Pawn pawn, Faction faction)
        {
            this.pawn = pawn;
            this.kidnappingFaction = faction;
            this.tickKidnapped = Find.TickManager.TicksGame;
            this.lastTortureTick = this.tickKidnapped;
            this.RansomLetterSent = false;
            this.RansomPrice = 0;
        }

        /// <summary>
        /// Whole days held, rounded down: 90000 ticks count as 1 day.
        /// </summary>
        public int DaysHeld => (Find.TickManager.TicksGame - this.tickKidnapped) / GenDate.TicksPerDay;
        public bool IsValid => this.pawn != null && !this.pawn.Dead && this.kidnappingFaction != null;

        public void ExposeData()
        {
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_References.Look(ref kidnappingFaction, "kidnappingFaction");
            Scribe_Values.Look(ref tickKidnapped, "tickKidnapped");
            Scribe_Values.Look(ref lastTortureTick, "lastTortureTick");
            Scribe_References.Look(ref rescueSite, "rescueSite");
            Scribe_References.Look(ref rescueQuest, "rescueQuest");
            // Saves that lack these keys load as false and 0.
            Scribe_Values.Look(ref RansomLetterSent, "ransomLetterSent", false);
            Scribe_Values.Look(ref RansomPrice, "ransomPrice", 0);

        }
    }
}
