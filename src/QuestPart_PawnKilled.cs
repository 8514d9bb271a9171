/*
 * Quest part that sends outSignal when its tracked pawn dies: either when the quest is told of the
 * kill, or when inSignal arrives and the pawn is already dead.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    public class QuestPart_PawnKilled : QuestPart
    {
        public Pawn pawn;
        public string inSignal;
        public string outSignal;

        public override void Notify_QuestSignalReceived(Signal signal)
        {
            base.Notify_QuestSignalReceived(signal);
            // Because this re-checks Dead on every matching inSignal, outSignal is sent again each
            // time inSignal arrives after the pawn has died.
            if (signal.tag == inSignal && pawn != null && pawn.Dead)
            {
                Find.SignalManager.SendSignal(new Signal(outSignal));
            }
        }

        public override void Notify_PawnKilled(Pawn pawn, DamageInfo? dinfo)
        {
            base.Notify_PawnKilled(pawn, dinfo);
            // The parameter shadows the field, hence this.pawn; the match is a reference
            // comparison against the tracked pawn.
            if (this.pawn == pawn)
            {
                Find.SignalManager.SendSignal(new Signal(outSignal));
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref pawn, "pawn");
            Scribe_Values.Look(ref inSignal, "inSignal");
            Scribe_Values.Look(ref outSignal, "outSignal");
        }
    }
}
