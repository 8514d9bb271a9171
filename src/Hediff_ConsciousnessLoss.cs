/*
 * Holds the built-up stun on a pawn as hediff severity, drains it over time and turns it into a
 * knockout once it reaches the Fortitude threshold. Stun arrives through AddStunSeverity. Tick
 * decays it every 60 ticks and removes the hediff from non-flesh pawns or once severity drops
 * below 0.02. TriggerKnockout replaces this hediff with the knocked-out hediff, shortens that
 * hediff's duration according to fortitude and grants knockout XP.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Blackout
{
    public class Hediff_ConsciousnessLoss : HediffWithComps
    {
        /// <summary>
        /// Severity lost per day at Fortitude 0; each level adds 5%, so level 10 drains 10.05 per
        /// day.
        /// </summary>
        private const float BaseDecayPerDay  = 6.7f;
        private const float DecayScalePerLevel = 0.05f;
        private const float TicksPerDay      = GenDate.TicksPerDay;
        private const int   CheckInterval    = 60;
        private const float MinSeverityThreshold = 0.02f;

        public override void Tick()
        {
            base.Tick();

            // The work runs once every 60 ticks, staggered across pawns by their hash.
            if (!pawn.IsHashIntervalTick(CheckInterval)) return;

            if (!pawn.RaceProps.IsFlesh)
            {
                pawn.health.RemoveHediff(this);
                return;
            }

            float fortitudeLevel = GetFortitudeLevel();
            // A day's drain scaled to one 60-tick check: at level 0 that is 6.7/60000×60 = 0.0067
            // severity.
            float decayRate      = BaseDecayPerDay * (1f + fortitudeLevel * DecayScalePerLevel)
                             / TicksPerDay
                             * CheckInterval;

            Severity -= decayRate;

            float threshold = FortitudeSystem.GetKnockoutThreshold(pawn);

            // The threshold is compared after this check's decay has been subtracted.
            if (Severity >= threshold)
            {
                TriggerKnockout();
            }
            else if (Severity < MinSeverityThreshold)
            {
                pawn.health.RemoveHediff(this);
            }
        }

        public void AddStunSeverity(float amount)
        {
            float threshold = FortitudeSystem.GetKnockoutThreshold(pawn);
            // Worked: threshold 1.25 and severity 0.9 plus 0.6 give 1.5, which is clamped to 1.26
            // and triggers the knockout.
            Severity = Mathf.Clamp(Severity + amount, 0f, threshold + 0.01f);

            if (Severity >= threshold)
            {
                TriggerKnockout();
            }
        }

        private void TriggerKnockout()
        {
            // This hediff is removed first, so all built-up stun is cleared even when the pawn is
            // already knocked out.
            pawn.health.RemoveHediff(this);

            if (pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut))
                return;

            var knockedOutHediff = HediffMaker.MakeHediff(SF_HediffDefOf.SF_KnockedOut, pawn);
            float fortitudeLevel = GetFortitudeLevel();

            // Up to one third shorter: level 20 gives 0.333, so 3600 ticks become about 2401,
            // while level 0 keeps 3600.
            float durationModifier = Mathf.Clamp(fortitudeLevel / 20f * 0.333f, 0f, 0.333f);
            var disappearsComp = (knockedOutHediff as HediffWithComps)?.TryGetComp<HediffComp_Disappears>();
            // The duration is set only when the knocked-out hediff has a disappears comp.
            if (disappearsComp != null)
            {
                disappearsComp.ticksToDisappear = (int)(3600f * (1f - durationModifier));
            }

            pawn.health.AddHediff(knockedOutHediff);
            FortitudeSystem.GainXpFromKnockout(pawn);

            Log.Message($"[Blackout] {pawn.LabelShort} knocked out. " +
                        $"Fortitude: {fortitudeLevel:F0}  " +
                        $"Decay rate: {BaseDecayPerDay * (1f + fortitudeLevel * DecayScalePerLevel):F1}/day");
        }

        private float GetFortitudeLevel()
        {
            if (pawn?.skills == null) return 0f;
            return pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude)?.Level ?? 0f;
        }
    }
}
