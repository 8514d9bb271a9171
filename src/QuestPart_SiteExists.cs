/*
 * Quest part that holds a site reference and an input signal tag, saved and loaded with the quest;
 * it handles signals only through the base implementation.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    public class QuestPart_SiteExists : QuestPart
    {
        public Site site;
        public string inSignal;

        public override void Notify_QuestSignalReceived(Signal signal)
        {
            base.Notify_QuestSignalReceived(signal);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Scribe_References stores only a reference, so the site resolves on load only if the
            // site itself is saved elsewhere, such as in the world objects.
            Scribe_References.Look(ref site, "site");
            Scribe_Values.Look(ref inSignal, "inSignal");
        }
    }
}
