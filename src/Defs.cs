/*
 * Static handles to the mod's hediff, damage, skill, letter and site part defs. RimWorld's DefOf
 * mechanism fills each field by matching its name to a loaded def of that type, and the other
 * files read the defs through these classes.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    [DefOf]
    public static class SF_HediffDefOf
    {
        public static HediffDef SF_ConsciousnessLoss;
        public static HediffDef SF_KnockedOut;

        static SF_HediffDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SF_HediffDefOf));
    }

    [DefOf]
    public static class SF_DamageDefOf
    {
        public static DamageDef SF_StunDamage;

        static SF_DamageDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SF_DamageDefOf));
    }

    [DefOf]
    public static class SF_SkillDefOf
    {
        public static SkillDef SF_Fortitude;

        static SF_SkillDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SF_SkillDefOf));
    }

    [DefOf]
    public static class SF_LetterDefOf
    {
        public static LetterDef SF_RansomOffer;

        static SF_LetterDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SF_LetterDefOf));
    }

    [DefOf]
    public static class SF_SitePartDefOf
    {
        public static SitePartDef SF_KidnapperCamp;

        static SF_SitePartDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SF_SitePartDefOf));
    }
}
