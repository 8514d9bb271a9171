/*
 * Creating a TestGame runs the mod's start-up. The test then checks that the start-up loaded the
 * mod's defs into the DefOf fields, with their classes, comps and workers. It also checks that the
 * start-up registered Harmony patches under the mod's id on the six game methods the mod changes.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace Blackout.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartUpFillsDefOfsFromDefsAndPatchesTheSixTargets()
        {
            new TestGame();

            Assert.Equal(typeof(Hediff_ConsciousnessLoss), SF_HediffDefOf.SF_ConsciousnessLoss.hediffClass);
            Assert.NotNull(SF_HediffDefOf.SF_KnockedOut.comps.Find(c => c is HediffCompProperties_Disappears));
            Assert.IsType<DamageWorker_Stun>(SF_DamageDefOf.SF_StunDamage.Worker);
            Assert.Equal("SF_Fortitude", SF_SkillDefOf.SF_Fortitude.defName);
            Assert.NotNull(DefDatabase<HediffDef>.GetNamedSilentFail("Kidnapped_TortureTrauma"));

            // ApplyDamageToPart is looked up with non-public and instance flags so that it is
            // found even if it is not public.
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (MethodBase target in new MethodBase[]
            {
                typeof(DamageWorker_AddInjury).GetMethod("ApplyDamageToPart", flags),
                typeof(Pawn_CarryTracker).GetMethod(nameof(Pawn_CarryTracker.TryStartCarry)),
                typeof(Pawn).GetMethod(nameof(Pawn.SetFaction)),
                typeof(Pawn).GetMethod(nameof(Pawn.Kill)),
                typeof(Pawn).GetMethod(nameof(Pawn.ExitMap)),
                typeof(Map).GetMethod(nameof(Map.FinalizeInit)),
            })
            {
                // Each target must list the mod's Harmony id among the owners of its patches.
                Assert.Contains("com.WelneVan.Blackout", Harmony.GetPatchInfo(target).Owners);
            }
        }
    }
}
