/*
 * Turns stun damage into severity on the consciousness-loss hediff of living flesh pawns, and
 * leaves the damage result empty for anything that is not a pawn. Apply picks one of two paths. A
 * hit of at least 100 with at least 0.15 penetration is treated as a taser shot that tops severity
 * up to the pawn's knockout threshold. Any other hit is scaled down by worn blunt armour and by
 * FortitudeSystem's skill mitigation. Both paths grant fortitude XP and go through
 * AddStunToHediff, which creates the hediff if the pawn has none and hands the amount to
 * Hediff_ConsciousnessLoss.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Blackout
{
    public class DamageWorker_Stun : DamageWorker
    {
        /// <summary>
        /// Both limits must be met for the taser path: amount 100 with penetration 0.1 still takes
        /// the ordinary stun path.
        /// </summary>
        private const float TaserArmorPen = 0.15f;
        private const int TaserAmount = 100;
        /// <summary>
        /// Each point of net blunt armour (summed rating minus penetration) removes 52.5% of the
        /// stun, up to MaxArmorMitigation.
        /// </summary>
        private const float BluntToStunMitigationFactor = 0.525f;
        private const float MaxArmorMitigation = 0.7f;
        /// <summary>
        /// Floor on what gets through: at least 18% of the raw stun always lands, however much
        /// armour and fortitude stack.
        /// </summary>
        private const float MinPenetrationFactor = 0.18f;

        public override DamageResult Apply(DamageInfo dinfo, Thing thing)
        {
            DamageResult result = new DamageResult();

            if (!(thing is Pawn pawn))
                return result;

            if (dinfo.Amount >= TaserAmount && dinfo.ArmorPenetrationInt >= TaserArmorPen)
            {
                ApplyTaserToPawn(dinfo, pawn, result);
            }
            else
            {
                ApplyStunToPawn(dinfo, pawn, result);
            }

            return result;
        }

        private void ApplyStunToPawn(DamageInfo dinfo, Pawn pawn, DamageResult result)
        {
            // Non-flesh pawns take no stun and are reported as diminished.
            if (!pawn.RaceProps.IsFlesh)
            {
                result.diminished = true;
                return;
            }

            if (pawn.Dead)
            {
                return;
            }

            // 100 damage equals 1.0 severity. Worked: amount 50 gives 0.5; with armour mitigation
            // 0.35 and fortitude mitigation 0.25 that is 0.5×0.65×0.75≈0.244, which is above the
            // 0.09 floor.
            float rawStunPoints = dinfo.Amount / 100f;
            float mitigation = CalculateArmorMitigation(pawn, dinfo);
            float fortitudeMitigation = FortitudeSystem.GetStunMitigation(pawn);

            float effectiveStun = rawStunPoints * (1f - mitigation) * (1f - fortitudeMitigation);
            effectiveStun = Mathf.Max(effectiveStun, rawStunPoints * MinPenetrationFactor);

            // This is reached only when the raw amount is zero or negative, because the floor
            // keeps every positive hit above zero.
            if (effectiveStun <= 0f)
            {
                result.diminished = true;
                return;
            }

            // XP uses the raw points before mitigation, so for the same hit an armoured pawn gains
            // as much XP as an unarmoured one.
            FortitudeSystem.GainXpFromStunHit(pawn, rawStunPoints);
            AddStunToHediff(pawn, effectiveStun);
            result.totalDamageDealt = effectiveStun;
        }

        private void ApplyTaserToPawn(DamageInfo dinfo, Pawn pawn, DamageResult result)
        {
            if (!pawn.RaceProps.IsFlesh)
            {
                result.diminished = true;
                return;
            }

            if (pawn.Dead)
            {
                return;
            }

            // A taser hit on a pawn who is already knocked out adds no stun and no XP; the
            // ordinary path has no such check.
            if (pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut))
            {
                result.diminished = true;
                return;
            }

            float mitigation = CalculateArmorMitigation(pawn, dinfo);
            float threshold = FortitudeSystem.GetKnockoutThreshold(pawn);

            // How much stun is still needed to knock out this pawn?
            float currentSeverity  = pawn.health.hediffSet
                .GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss)?.Severity ?? 0f;
            // Worked: threshold 1.25 and current 0.4 give needed 0.85; with armour mitigation 0.3
            // the armour term is 1.25×0.7=0.875, so 0.875 is added and the total reaches the
            // threshold.
            float neededStun       = threshold - currentSeverity;

            // Armor mitigation still reduces the contribution
            float effectiveStun = threshold * (1f - mitigation);

            // Take the max — enough to trigger knockout OR contribute meaningfully
            float finalStun = Mathf.Max(neededStun, effectiveStun, 0f);

            // Taser XP is fixed at one raw point, which is 200 XP, whatever the hit's damage.
            FortitudeSystem.GainXpFromStunHit(pawn, 1f);
            AddStunToHediff(pawn, finalStun);
            result.totalDamageDealt = finalStun;
        }

        private float CalculateArmorMitigation(Pawn pawn, DamageInfo dinfo)
        {
            // A pawn without an apparel tracker gets no armour mitigation.
            if (pawn.apparel == null)
            {
                return 0f;
            }

            float totalArmor = 0f;
            foreach (var apparel in pawn.apparel.WornApparel)
            {
                // Blunt ratings of all worn pieces are summed with no regard to body part, so two
                // pieces at 0.4 count as 0.8.
                totalArmor += apparel.GetStatValue(StatDefOf.ArmorRating_Blunt);
            }

            // Worked: a total of 0.8 against penetration 0.15 gives 0.65×0.525≈0.341; a total of
            // 2.0 with no penetration gives 1.05, which is clamped to 0.7.
            float mitigation = Mathf.Max(totalArmor - dinfo.ArmorPenetrationInt, 0f) * BluntToStunMitigationFactor;
            return Mathf.Clamp(mitigation, 0f, MaxArmorMitigation);
        }

        public static void AddStunToHediff(Pawn pawn, float amount)
        {
            // A fresh hediff starts at zero and takes the amount through AddStunSeverity, like an
            // existing one, so a first hit that reaches the threshold knocks out at once.
            if (!(pawn.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss) is Hediff_ConsciousnessLoss consciousnessLoss))
            {
                consciousnessLoss = (Hediff_ConsciousnessLoss)HediffMaker.MakeHediff(SF_HediffDefOf.SF_ConsciousnessLoss, pawn);
                consciousnessLoss.Severity = 0f;
                pawn.health.AddHediff(consciousnessLoss);
            }
            consciousnessLoss.AddStunSeverity(amount);
        }
    }
}
