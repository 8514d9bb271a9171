/*
 * Decides, each time it is called, whether a held captive is hurt and how badly, based on the
 * captor faction and the days held. ApplyTortureEffects is the only public entry point. It sorts
 * the faction into a hostility tier, maps that tier to a start day, rolls a daily chance, turns
 * the days past the start into a severity, and dispatches to one of four tier methods. Each tier
 * method runs one randomly chosen action, and every tier above Minor lists the next lower tier as
 * one of its options. Defs are looked up by name, and an effect is skipped when its def is absent.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Blackout
{
    /// <summary>
    /// Manages long-term physical torture and body modifications for kidnapped pawns.
    /// Uses faction-based hostility tiers to gate access to severe effects.
    /// </summary>
    public static class TortureManager
    {
        // Time Thresholds (days from kidnapping start)
        private const int TortureStartDay_Permanent = 1;    // Permanent enemy: from the start
        private const int TortureStartDay_Hostile   = 10;   // Temporarily hostile: after 10 days
        /// <summary>
        /// Far beyond any realistic hold, so a neutral captor's captive returns before any roll is
        /// made.
        /// </summary>
        private const int TortureStartDay_Neutral   = 99999; // Neutral/Ally: untouchable

        // Severity Tier Duration (additional days beyond grace period)
        private const int TierModerateDays = 5;    // After 5 more days: moderate
        /// <summary>
        /// These count from the tier's start day, not from the kidnapping, so a hostile captor
        /// reaches Severe at day 10 + 15 = 25.
        /// </summary>
        private const int TierSevereDays   = 15;   // After 15 more days: severe
        private const int TierExtremeDays  = 30;   // After 30 more days: extreme

        /// <summary>
        /// With the uniform pick in ExecuteRandom, a single Minor option such as a bruise lands on
        /// a given day with chance 0.6 × 1/3 = 0.2.
        /// </summary>
        private const float TortureChancePerDay = 0.6f; // Chance to torture per day check

        // HediffDefs for physical wounds
        private static HediffDef _bruiseDef;
        private static HediffDef _cutDef;
        private static HediffDef _scarDef;

        /// <summary>
        /// The ??= stores the def only once it is found; a missing name yields null and is looked
        /// up again on each access, and callers treat null as "skip this effect".
        /// </summary>
        private static HediffDef BruiseDef => _bruiseDef ??= DefDatabase<HediffDef>.GetNamedSilentFail("Bruise");
        private static HediffDef CutDef => _cutDef ??= DefDatabase<HediffDef>.GetNamedSilentFail("Cut");
        private static HediffDef ScarDef => _scarDef ??= DefDatabase<HediffDef>.GetNamedSilentFail("Scar");

        /// <summary>
        /// Torture severity determines the random pool of tortures to apply.
        /// </summary>
        private enum TortureSeverity
        {
            None,
            Minor,     // First 5 days
            Moderate,  // Days 5-15
            Severe,    // Days 15+ (days 15-30 for permanent enemies)
            Extreme    // Days 30+ (limb loss / organ damage — permanent enemies only)
        }

        /// <summary>
        /// Faction hostility classification.
        /// </summary>
        private enum HostilityTier
        {
            Permanent, // permanentEnemy flag set
            Hostile,   // Temporarily or currently hostile to player
            Neutral    // Ally, trader, or peaceful
        }

        /// <summary>
        /// Applies a possible torture event to a kidnapped pawn.
        /// </summary>
        public static void ApplyTortureEffects(KidnappedPawnData data)
        {
            // Null data, a null pawn or a dead pawn ends the call without touching
            // lastTortureTick.
            if (data?.pawn == null || data.pawn.Dead) return;

            int daysHeld = data.DaysHeld;
            HostilityTier hostilityTier = GetHostilityTier(data.kidnappingFaction);

            // Check torture start threshold
            int tortureStartDay = GetTortureStartDay(hostilityTier);
            // Days before the start also return here without updating lastTortureTick.
            if (daysHeld < tortureStartDay) return;

            // Daily chance to apply a torture event
            if (!Rand.Chance(TortureChancePerDay))
            {
                // A failed roll still records the tick, so lastTortureTick marks the latest check
                // rather than the latest injury.
                data.lastTortureTick = Find.TickManager.TicksGame;
                return;
            }

            // Determine severity based on time held and faction tier
            int effectiveDays = daysHeld - tortureStartDay;
            // Example: a permanent enemy at 31 days held gives 31 − 1 = 30 effective days and
            // reaches Extreme, while a hostile captor at 50 days gives 40 and stays at Severe.
            TortureSeverity severity = GetSeverityTier(effectiveDays, hostilityTier);

            ApplyTortureForSeverity(data.pawn, severity);
            data.lastTortureTick = Find.TickManager.TicksGame;

            Log.Message($"[Blackout] Applied {severity} torture to {data.pawn.LabelShort} " +
                       $"(held {daysHeld}d, faction tier: {hostilityTier})");
        }

        /// <summary>
        /// Gets hostility tier from faction state. Null faction (bandits) → Hostile.
        /// </summary>
        private static HostilityTier GetHostilityTier(Faction faction)
        {
            // Checking null first means faction.def is never read from a null faction.
            if (faction == null) return HostilityTier.Hostile;
            // The permanentEnemy check must come before HostileTo, because a permanent enemy is
            // also hostile and would otherwise be capped at Severe.
            if (faction.def.permanentEnemy) return HostilityTier.Permanent;
            if (faction.HostileTo(Faction.OfPlayer)) return HostilityTier.Hostile;
            return HostilityTier.Neutral;
        }

        /// <summary>
        /// Determines when torture begins based on faction tier.
        /// </summary>
        private static int GetTortureStartDay(HostilityTier tier)
        {
            // Any tier not listed, which here means Neutral, maps to the unreachable start day.
            return tier switch
            {
                HostilityTier.Permanent => TortureStartDay_Permanent,
                HostilityTier.Hostile => TortureStartDay_Hostile,
                _ => TortureStartDay_Neutral
            };
        }

        /// <summary>
        /// Determines current torture severity based on faction tier and effective days.
        /// Permanent enemies can reach Extreme; hostiles cap at Severe.
        /// </summary>
        private static TortureSeverity GetSeverityTier(int effectiveDays, HostilityTier hostility)
        {
            // The checks run from the highest tier down, so the first threshold met wins; Extreme
            // needs both 30 effective days and a permanent enemy.
            if (effectiveDays >= TierExtremeDays && hostility == HostilityTier.Permanent)
                return TortureSeverity.Extreme;

            // Neutral captives never get past the start-day check, so only Permanent and Hostile
            // reach this line.
            if (effectiveDays >= TierSevereDays && hostility != HostilityTier.Neutral)
                return TortureSeverity.Severe;

            // At least 5 effective days gives Moderate; fewer, including 0 on the start day
            // itself, gives Minor.
            if (effectiveDays >= TierModerateDays)
                return TortureSeverity.Moderate;

            return TortureSeverity.Minor;
        }

        /// <summary>
        /// Dispatches torture events based on severity.
        /// </summary>
        private static void ApplyTortureForSeverity(Pawn pawn, TortureSeverity severity)
        {
            // None has no case and would apply nothing; GetSeverityTier never returns it.
            switch (severity)
            {
                case TortureSeverity.Minor:
                    ApplyMinorTorture(pawn);
                    break;
                case TortureSeverity.Moderate:
                    ApplyModerateTorture(pawn);
                    break;
                case TortureSeverity.Severe:
                    ApplySevereTorture(pawn);
                    break;
                case TortureSeverity.Extreme:
                    ApplyExtremeTorture(pawn);
                    break;
            }
        }

        // --- TORTURE EFFECT TIERS ---

        /// <summary>Minor: bruises, minor cuts, minor psychological stress.</summary>
        private static void ApplyMinorTorture(Pawn pawn)
        {
            // Exactly one of the three lambdas runs per call, and they capture the pawn passed in.
            ExecuteRandom(new List<System.Action>
            {
                () => ApplyWound(pawn, BruiseDef, 0.1f, 0.3f),
                () => ApplyWound(pawn, CutDef, 0.05f, 0.15f),
                () => ApplyMentalStress(pawn, 0.1f)
            });
        }

        /// <summary>Moderate: permanent scars, deeper cuts, moderate psychological stress.</summary>
        private static void ApplyModerateTorture(Pawn pawn)
        {
            // The last entry falls back to a Minor roll, so a Moderate call gives a light injury
            // one time in four.
            ExecuteRandom(new List<System.Action>
            {
                () => ApplyPermanentScar(pawn),
                () => ApplyWound(pawn, CutDef, 0.15f, 0.35f),
                () => ApplyMentalStress(pawn, 0.2f),
                () => ApplyMinorTorture(pawn)
            });
        }

        /// <summary>Severe: digit removal, drug addictions, permanent scars, deep cuts.</summary>
        private static void ApplySevereTorture(Pawn pawn)
        {
            // Choosing ApplyModerateTorture can cascade further into Minor, but each level still
            // runs only one action.
            ExecuteRandom(new List<System.Action>
            {
                () => ApplyDigitRemoval(pawn),
                () => ApplyDrugAddiction(pawn),
                () => ApplyPermanentScar(pawn),
                () => ApplyWound(pawn, CutDef, 0.3f, 0.6f),
                () => ApplyModerateTorture(pawn)
            });
        }

        /// <summary>Extreme: limb removal, organ damage, digit removal, drug addictions.</summary>
        private static void ApplyExtremeTorture(Pawn pawn)
        {
            // Extreme can nest through Severe and Moderate down to Minor, so a single call may go
            // up to four tier calls deep.
            ExecuteRandom(new List<System.Action>
            {
                () => ApplyLimbRemoval(pawn),
                () => ApplyOrganDamage(pawn),
                () => ApplyDigitRemoval(pawn),
                () => ApplyDrugAddiction(pawn),
                () => ApplySevereTorture(pawn)
            });
        }

        // --- HELPER METHODS ---

        /// <summary>Applies a wound of the specified def to a random valid body part.</summary>
        private static void ApplyWound(Pawn pawn, HediffDef def, float min, float max)
        {
            // A missing def or a pawn with no eligible part makes the wound a no-op.
            if (def == null) return;
            BodyPartRecord part = GetRandomBodyPart(pawn);
            if (part == null) return;

            Hediff h = HediffMaker.MakeHediff(def, pawn, part);
            // Severity is set before AddHediff so the hediff enters the health set at the rolled
            // value, for example a bruise between 0.1 and 0.3.
            h.Severity = Rand.Range(min, max);
            pawn.health.AddHediff(h);
        }

        /// <summary>Applies a permanent scar to a random body part at low severity.</summary>
        private static void ApplyPermanentScar(Pawn pawn)
        {
            if (ScarDef == null) return;
            BodyPartRecord part = GetRandomBodyPart(pawn);
            if (part == null) return;

            Hediff h = HediffMaker.MakeHediff(ScarDef, pawn, part);
            h.Severity = Rand.Range(0.1f, 0.5f);
            pawn.health.AddHediff(h);
        }

        /// <summary>Removes a random digit (finger or toe) via missing body part hediff.</summary>
        private static void ApplyDigitRemoval(Pawn pawn)
        {
            // Substring matching catches any part whose def name contains Finger or Toe. Only
            // parts not already missing are candidates, so repeated removals eventually empty the
            // list.
            var digits = pawn.health.hediffSet.GetNotMissingParts()
                .Where(p => p.def.defName.Contains("Finger") || p.def.defName.Contains("Toe"))
                .ToList();

            if (digits.Count == 0) return;

            BodyPartRecord targetPart = digits.RandomElement();
            pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, targetPart));
        }

        /// <summary>Removes a major limb (arm, leg, hand or foot) via missing body part hediff.</summary>
        private static void ApplyLimbRemoval(Pawn pawn)
        {
            // Unlike digits, limbs are matched by exact def name, so only these four names
            // qualify.
            var limbs = pawn.health.hediffSet.GetNotMissingParts()
                .Where(p => p.def.defName == "Arm" || p.def.defName == "Leg" || p.def.defName == "Hand" || p.def.defName == "Foot")
                .ToList();

            if (limbs.Count == 0)
            {
                // With no arm, leg, hand or foot left, the roll falls back to a digit, which in
                // turn may do nothing.
                ApplyDigitRemoval(pawn);
                return;
            }

            BodyPartRecord targetPart = limbs.RandomElement();
            pawn.health.AddHediff(HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, targetPart));
        }

        /// <summary>Applies internal organ damage (scar on an internal organ).</summary>
        private static void ApplyOrganDamage(Pawn pawn)
        {
            // Organ damage is a heavier scar (0.3 to 0.7) placed on the organ, so it depends on
            // the same Scar def.
            if (ScarDef == null) return;
            var organs = pawn.health.hediffSet.GetNotMissingParts()
                .Where(p => p.def.defName == "Kidney" || p.def.defName == "Liver" || p.def.defName == "Lung" || p.def.defName == "Stomach")
                .ToList();

            if (organs.Count == 0) return;

            BodyPartRecord organ = organs.RandomElement();
            Hediff h = HediffMaker.MakeHediff(ScarDef, pawn, organ);
            h.Severity = Rand.Range(0.3f, 0.7f);
            pawn.health.AddHediff(h);
        }

        /// <summary>Applies a drug addiction the pawn doesn't have yet, picked in random order.</summary>
        private static void ApplyDrugAddiction(Pawn pawn)
        {
            string[] addictionOrder = { "GoJuiceAddiction", "WakeUpAddiction", "SmokeleafAddiction", "AlcoholAddiction" };

            // Names are tried in shuffled order, and a name missing from the def database is
            // passed over.
            foreach (string defName in addictionOrder.InRandomOrder())
            {
                HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
                // The HasHediff check keeps an existing addiction from being stacked; if the pawn
                // already has every available one, nothing is added.
                if (def != null && !pawn.health.hediffSet.HasHediff(def))
                {
                    Hediff h = HediffMaker.MakeHediff(def, pawn);
                    h.Severity = Rand.Range(0.3f, 0.8f);
                    pawn.health.AddHediff(h);
                    // Returning after the first match means each call adds at most one addiction.
                    return;
                }
            }
        }

        /// <summary>Adds or increases a custom psychological trauma hediff.</summary>
        private static void ApplyMentalStress(Pawn pawn, float amount)
        {
            // Unlike the wound defs, this def is looked up on every call rather than cached.
            HediffDef stressDef = DefDatabase<HediffDef>.GetNamedSilentFail("Kidnapped_TortureTrauma");
            if (stressDef == null) return;

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(stressDef);
            // The first call creates the hediff at the given amount, and later calls add to it, so
            // two Minor stress rolls give 0.1 + 0.1 = 0.2.
            if (existing == null)
            {
                Hediff h = HediffMaker.MakeHediff(stressDef, pawn);
                h.Severity = amount;
                pawn.health.AddHediff(h);
            }
            else
            {
                existing.Severity += amount;
            }
        }

        /// <summary>Selects a random valid body part, excluding critical organs (brain, heart).</summary>
        private static BodyPartRecord GetRandomBodyPart(Pawn pawn)
        {
            // Brain and Heart are filtered out so random wounds and scars never land on them; any
            // other present part, internal or external, can be chosen.
            var parts = pawn.health.hediffSet.GetNotMissingParts()
                .Where(p => p.def.defName != "Brain" && p.def.defName != "Heart")
                .ToList();

            // Returns null when no part is left, which ApplyWound and ApplyPermanentScar treat as
            // a skip.
            return parts.Count > 0 ? parts.RandomElement() : null;
        }

        /// <summary>Executes a random action from a list, or nothing if empty.</summary>
        private static void ExecuteRandom(List<System.Action> actions)
        {
            // An empty list runs nothing, though no tier method here passes one; the chosen
            // delegate is invoked immediately.
            if (actions.Count > 0)
                actions.RandomElement()();
        }
    }
}
