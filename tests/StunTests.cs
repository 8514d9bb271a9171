/*
 * Each test spawns pawns with a chosen Fortitude level and, optionally, a vest with blunt armour.
 * It then applies SF_StunDamage or ordinary damage, or calls AddStunToHediff directly. It reads
 * the resulting consciousness-loss severity, knockout hediff and duration, and Fortitude XP.
 * Together the tests pin down the numbers: 100 stun damage equals severity 1.0 before any
 * reduction, armour and Fortitude shrink the stun down to a floor, knockout replaces the
 * consciousness loss at a threshold that rises with Fortitude, and the knockout wears off on
 * ticks.
 */
using RimWorld;
using Verse;
using Xunit;

namespace Blackout.Tests
{
    public class StunTests
    {
        [Fact]
        public void StunHitsBuildConsciousnessLossIntoAKnockoutThatWearsOff()
        {
            var game = new TestGame();
            Pawn pawn = game.colonist;

            // 50 damage gives severity 0.5, which is not enough to knock the pawn out.
            pawn.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f));
            Assert.Equal(0.5f, pawn.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss).Severity, 3);
            Assert.False(pawn.Downed);

            // The second hit brings the total to 1.0, which replaces the consciousness loss with a
            // knockout that downs the pawn.
            pawn.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f));
            Assert.False(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_ConsciousnessLoss));
            Assert.True(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            Assert.True(pawn.Downed);

            // 3600 ticks is the full knockout length for a pawn with no Fortitude.
            Find.TickManager.DoTicks(3600);
            Assert.False(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            Assert.False(pawn.Downed);
        }
   
        /// <summary>
        /// Creates a player pawn at the given Fortitude level. When bluntArmour is positive, it
        /// also dresses the pawn in a vest whose only stat is that blunt armour.
        /// </summary>
        private static Pawn WithFortitude(TestGame game, string name, int level, float bluntArmour = 0f)
        {
            Pawn pawn = game.Spawn(name, game.player);
            pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude).levelInt = level;
            if (bluntArmour > 0f)
            {
                var vest = new ThingDef { defName = "Vest" };
                vest.statBases.Add(new StatModifier { stat = StatDefOf.ArmorRating_Blunt, value = bluntArmour });
                pawn.apparel.Wear(new Apparel { def = vest });
            }
            return pawn;
        }

        private static float Stun(Pawn pawn) => pawn.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss)?.Severity ?? 0f;

        private static float FortitudeXp(Pawn pawn) => pawn.skills.GetSkill(SF_SkillDefOf.SF_Fortitude).xpSinceLastLevel;

        [Fact]
        public void ArmourAndFortitudeCutTheStunDownToAMinimumShareWhileXpCountsTheRawHit()
        {
            var game = new TestGame();
            Pawn vested = WithFortitude(game, "Vested", 8, 0.8f);
            Pawn plated = WithFortitude(game, "Plated", 20, 2.0f);

            vested.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f, 0.15f));
            plated.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f));

            // The expected values fit the vest's 0.8 armour less the third argument, times 0.525.
            // Traced, that is 0.5 × (1 − 0.65 × 0.525) × (1 − 0.2) ≈ 0.2635. For the plated pawn,
            // 2.0 × 0.525 is above 1, so the stun falls to the floor of 0.18 of the raw hit,
            // giving 0.09. Both pawns gain 100 XP, which is two per point of the raw 50 damage.
            Assert.Equal(0.5f * (1f - 0.65f * 0.525f) * (1f - 0.2f), Stun(vested), 4);
            Assert.Equal(0.5f * 0.18f, Stun(plated), 4);
            Assert.Equal(100f, FortitudeXp(vested));
            Assert.Equal(100f, FortitudeXp(plated));
        }

        [Fact]
        public void ATaserShotIgnoresArmourAndTopsUpToTheThresholdButSparesAPawnAlreadyOut()
        {
            var game = new TestGame();
            Pawn shot = WithFortitude(game, "Shot", 10, 0.8f);
            Pawn grazed = WithFortitude(game, "Grazed", 0, 0.8f);

            grazed.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 100f, 0.1f));
            shot.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 100f, 0.15f));
            // With 0.8 − 0.1 = 0.7 effective armour, the result is 1 − 0.7 × 0.525 = 0.6325.
            Assert.Equal(1f - 0.7f * 0.525f, Stun(grazed), 4);
            Assert.True(shot.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            // The 300 XP is 200 for the raw 100 damage, at two per point, plus 100 more.
            Assert.Equal(200f + 100f, FortitudeXp(shot));
            // A pawn already knocked out takes no further stun or XP, and the result is marked
            // diminished.
            Assert.True(shot.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 100f, 0.15f)).diminished);
            Assert.Equal(300f, FortitudeXp(shot));
            Assert.Equal(0f, Stun(shot));
        }

        [Fact]
        public void TheKnockoutThresholdRisesAndItsDurationShortensWithFortitude()
        {
            var game = new TestGame();
            Pawn tough = WithFortitude(game, "Tough", 10);
            Pawn toughest = WithFortitude(game, "Toughest", 20);

            // At level 10, 1.0 + 0.24 = 1.24 is still below the threshold, while the next 0.01
            // reaches 1.25 and knocks the pawn out. At level 20, the pawn is knocked out once the
            // total reaches 1.5.
            DamageWorker_Stun.AddStunToHediff(tough, 1f);
            DamageWorker_Stun.AddStunToHediff(tough, 0.24f);
            Assert.False(tough.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            DamageWorker_Stun.AddStunToHediff(tough, 0.01f);
            DamageWorker_Stun.AddStunToHediff(toughest, 1f);
            DamageWorker_Stun.AddStunToHediff(toughest, 0.5f);

            int KnockoutTicks(Pawn pawn) => ((HediffWithComps)pawn.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_KnockedOut))
                .TryGetComp<HediffComp_Disappears>().ticksToDisappear;
            // The (int) casts truncate 3600 × 0.8335 ≈ 3000.6 to 3000, and 3600 × 0.667 ≈ 2401.2
            // to 2401.
            Assert.Equal((int)(3600 * (1f - 0.1665f)), KnockoutTicks(tough));
            Assert.Equal((int)(3600 * (1f - 0.333f)), KnockoutTicks(toughest));
        }

        [Fact]
        public void FortitudeGainsXpFromInjuriesAndResistsThemByLevel()
        {
            var game = new TestGame();
            Pawn trained = WithFortitude(game, "Trained", 8);
            DamageDef blunt = DefDatabase<DamageDef>.GetNamed("Blunt");

            game.colonist.TakeDamage(new DamageInfo(blunt, 10f));
            trained.TakeDamage(new DamageInfo(blunt, 10f));

            // 10 blunt damage leaves full severity on the untrained colonist, but only 8 on the
            // level-8 pawn, 20% less. Both pawns gain the same 8 XP.
            Assert.Equal(10f, game.colonist.health.hediffSet.GetFirstHediffOfDef(blunt.hediff).Severity);
            Assert.Equal(8f, trained.health.hediffSet.GetFirstHediffOfDef(blunt.hediff).Severity, 4);
            Assert.Equal(8f, FortitudeXp(game.colonist), 4);
            Assert.Equal(8f, FortitudeXp(trained), 4);
        }
    }
}
