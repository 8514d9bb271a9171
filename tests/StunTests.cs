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

            pawn.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f));
            Assert.Equal(0.5f, pawn.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss).Severity, 3);
            Assert.False(pawn.Downed);

            pawn.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 50f));
            Assert.False(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_ConsciousnessLoss));
            Assert.True(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            Assert.True(pawn.Downed);

            Find.TickManager.DoTicks(3600);
            Assert.False(pawn.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut));
            Assert.False(pawn.Downed);
        }
    }
}
