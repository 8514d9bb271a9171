/*
 * Maps a pawn's level in the Fortitude skill onto stun numbers and grants XP in that skill. The
 * stun damage worker and Hediff_ConsciousnessLoss read GetStunMitigation and GetKnockoutThreshold,
 * and the Gain methods are called on stun hits and knockouts. A pawn without skills, or without
 * this skill, gets neutral values (0 mitigation, threshold 1) and no XP.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Blackout
{
    public static class FortitudeSystem
    {
        // XP rewards
        private const float XpPerStunPoint = 200f;
        private const float XpPerDamagePoint = 0.8f;
        private const float XpOnKnockout = 100f;

        // Modifiers per fortitude level (0-20)
        private const float MitigationPerLevel = 0.025f;  // 2.5% less stun per level
        private const float ThresholdPerLevel = 0.025f;  // 2.5% higher threshold per level
        
        public static float GetStunMitigation(Pawn pawn)
        {
            if (pawn?.skills == null) return 0f;
            
            SkillRecord fortitudeSkill = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitudeSkill == null) return 0f;

            int level = fortitudeSkill.Level; // 0-20
            // Level 8 gives 0.2; the 0.5 cap is reached exactly at level 20.
            return Mathf.Clamp(level * MitigationPerLevel, 0f, 0.5f); // Max 50% mitigation
        }

        public static float GetKnockoutThreshold(Pawn pawn)
        {
            if (pawn?.skills == null) return 1f;
            
            SkillRecord fortitudeSkill = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitudeSkill == null) return 1f;

            int level = fortitudeSkill.Level;
            // Level 10 gives 1.25; stun severity must reach this value for a knockout.
            return 1f + Mathf.Clamp(level * ThresholdPerLevel, 0f, 0.5f); // 1.0 to 1.5
        }

        public static void GainXpFromStunHit(Pawn pawn, float stunAmountRaw)
        {
            if (pawn?.skills == null) return;
            
            SkillRecord fortitude = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitude == null) return;

            // A raw stun of 0.5 (50 damage) yields 100 XP.
            float xp = stunAmountRaw * XpPerStunPoint;
            fortitude.Learn(xp, false);
        }

        public static void GainXpFromGeneralDamage(Pawn pawn, float damage)
        {
            if (pawn?.skills == null) return;
            
            SkillRecord fortitude = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitude == null) return;

            // Worked: 10 damage gives 8 XP.
            float xp = damage * XpPerDamagePoint;
            fortitude.Learn(xp, false);
        }

        public static void GainXpFromKnockout(Pawn pawn)
        {
            if (pawn?.skills == null) return;
            
            SkillRecord fortitude = pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude);
            if (fortitude == null) return;

            fortitude.Learn(XpOnKnockout, false);
        }
    }
}
