/*
 * Before injury damage reaches a body part, a living flesh pawn that has a Fortitude skill gains
 * XP from the incoming amount. Then, if its level is above zero, the damage is scaled down by 2.5%
 * per level, capped at 50%. XP is granted before the reduction, so it is based on the full,
 * unreduced amount. The prefix sets the DamageInfo's amount through its ref parameter, so the
 * original method applies the reduced value.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using UnityEngine;

namespace Blackout
{
    // Fortitude provides flat resistance against ALL incoming damage
    // Ideal for frontliners who tank hits
    
    [HarmonyPatch(typeof(DamageWorker_AddInjury), "ApplyDamageToPart")]
    public static class Patch_FortitudePhysicalResistance
    {
        // Flat resistance percentage per Fortitude level (against physical/default damage)
        private const float PhysicalResistPerLevel = 0.025f; // 2.5% per level = 50% at 20 levels
        /// <summary>
        /// The cap is reached at level 20 (20 × 0.025), so levels above 20 give no further
        /// reduction.
        /// </summary>
        private const float MaxPhysicalResist = 0.50f; // 50% max reduction from fortitude alone
        
        /// <summary>
        /// Because dinfo is passed by ref, changing its amount changes the damage the original
        /// ApplyDamageToPart goes on to use.
        /// </summary>
        private static void Prefix(ref DamageInfo dinfo, Pawn pawn)
        {
            // Skip if target is not a pawn (e.g., buildings, turrets)
            if (pawn == null) return;

            // Mechanoids and other non-flesh races get neither XP nor resistance.
            if (!pawn.RaceProps.IsFlesh) return; // Only flesh things have toughness
            
            // Skip if pawn is not alive
            if (pawn.Dead) return;
            
            // Skip if pawn doesn't have skills (non-humanlike)
            if (pawn.skills == null) return;
            
            SkillRecord fortitudeSkill = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitudeSkill == null) return;

            // ADD XP: Pawn "absorbs" the incoming damage - gains XP AND specialization
            FortitudeSystem.GainXpFromGeneralDamage(pawn, dinfo.Amount);
            
            // Apply physical damage resistance based on Fortitude level
            if (fortitudeSkill.Level <= 0) return;
            
            // Calculate resistance: 2.5% per level, max 50% at level 20
            float resistPercent = Mathf.Clamp(fortitudeSkill.Level * PhysicalResistPerLevel, 0f, MaxPhysicalResist);
            
            // Flat reduction against incoming damage
            // For example, level 8 gives 0.2, so 10 damage becomes 8; level 25 clamps to 0.5, so
            // 10 becomes 5. Only the amount changes; every other part of the incoming dinfo stays.
            float reducedAmount = dinfo.Amount * (1f - resistPercent);
            // Apply the modified damage
            dinfo.SetAmount(reducedAmount);
        }
    }
}
