/*
 * Each test kidnaps the colonist from a home map stocked with silver stacks and advances the clock
 * until the captors send a ransom offer as a ChoiceLetter. It then runs the letter's first choice
 * as the pay action. The tests check that the price is taken across stacks, that the captive
 * returns to the home map, and that the record and letter both disappear. They also cover when the
 * offer arrives, what it costs for each captor type, and how it survives a save and load. A
 * payment that is refused must leave silver, record and letter untouched.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace Blackout.Tests
{
    public class RansomTests
    {
        /// <summary>
        /// Different x values put each stack on its own cell of the home map.
        /// </summary>
        private static void AddSilver(TestGame game, int count, int x)
        {
            Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
            silver.stackCount = count;
            GenSpawn.Spawn(silver, new IntVec3(x, 0, 2), game.map);
        }

        /// <summary>
        /// The total is summed over every silver stack, so payments split across stacks are counted
        /// as a whole.
        /// </summary>
        private static int Silver(TestGame game) => game.map.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount);

        /// <summary>
        /// SingleOrDefault gives null when no offer is open and throws if more than one is open.
        /// </summary>
        private static ChoiceLetter RansomLetter() =>
            Find.LetterStack.LettersListForReading.OfType<ChoiceLetter>().SingleOrDefault(l => l.def == SF_LetterDefOf.SF_RansomOffer);

        /// <summary>
        /// Three days against game.hostile opens an offer for 2950 silver, as the first test
        /// traces.
        /// </summary>
        private static TestGame GameWithAnOpenOffer(int silver)
        {
            var game = new TestGame();
            AddSilver(game, silver, 2);
            game.Kidnap(game.colonist);
            Find.TickManager.DoTicks(3 * GenDate.TicksPerDay);
            return game;
        }

        [Fact]
        public void AfterThreeDaysTheOfferArrivesAndPayingTakesSilverAcrossStacksAndBringsThePawnHome()
        {
            var game = new TestGame();
            AddSilver(game, 2000, 2);
            AddSilver(game, 1500, 3);
            KidnappedPawnData data = game.Kidnap(game.colonist);

            Find.TickManager.DoTicks(2 * GenDate.TicksPerDay);
            Assert.Null(RansomLetter());
            Find.TickManager.DoTicks(GenDate.TicksPerDay);
            ChoiceLetter letter = RansomLetter();
            // The expected price is 1000 × 2.5 plus 150 for each of the 3 days held, which is 2500
            // + 450 = 2950.
            Assert.Equal(1000 * 2.5f + 3 * 150, data.RansomPrice);
            Assert.Equal("Raiders will release Ann for 2950 silver.", letter.Text);

            letter.Choices.First().action();
            // Neither stack covers 2950 alone, so both are drawn on, leaving 3500 − 2950 = 550.
            Assert.Equal(3500 - 2950, Silver(game));
            Assert.Same(game.map, game.colonist.Map);
            Assert.Same(game.player, game.colonist.Faction);
            Assert.False(game.colonist.guest.IsPrisoner);
            Assert.Empty(KidnappedWorldComponent.Instance.KidnappedPawns);
            Assert.Null(RansomLetter());
        }

        [Fact]
        public void AnOfferOpenWhenTheGameWasSavedPaysOutAfterLoading()
        {
            var game = GameWithAnOpenOffer(3000);
            string xml = Scribe.SaveGame();
            // Clearing the letters first means the offer seen after loading must have been rebuilt
            // by the load.
            Find.LetterStack.LettersListForReading.Clear();
            Scribe.LoadGame(xml);

            RansomLetter().Choices.First().action();
            Assert.Equal(3000 - 2950, Silver(game));
            Assert.Same(game.map, game.colonist.Map);
            Assert.Empty(KidnappedWorldComponent.Instance.KidnappedPawns);
            Assert.Null(RansomLetter());
        }

        [Fact]
        public void PayingAnOfferForACaptiveWhoDiedTakesNoSilverAndClosesTheLetter()
        {
            var game = GameWithAnOpenOffer(3000);
            // The captive dies while the offer is still open.
            game.colonist.Kill(null);

            RansomLetter().Choices.First().action();
            Assert.Equal(3000, Silver(game));
            Assert.Null(RansomLetter());
        }

        [Fact]
        public void NonHostileCaptorsAskSoonerAndCheaperAndPermanentEnemiesNeverAsk()
        {
            var game = new TestGame();
            Faction pirates = game.AddFaction("Pirates", permanentEnemy: true);
            pirates.SetHostileTo(game.player, true);
            KidnappedWorldComponent.Instance.RegisterKidnapping(game.colonist, game.neutral);
            KidnappedPawnData held = game.Kidnap(game.Spawn("Bo", game.player), pirates);

            Find.TickManager.DoTicks(2 * GenDate.TicksPerDay);
            // The neutral captors have already asked by day 2, at 1000 × 1.5 plus 150 for each of
            // the 2 days = 1800.
            Assert.Equal(1000 * 1.5f + 2 * 150, KidnappedWorldComponent.Instance.GetKidnappedData(game.colonist).RansomPrice);
            Find.TickManager.DoTicks(3 * GenDate.TicksPerDay);
            // Five days on, the permanent enemy has still sent nothing, so the only offer letter
            // is the neutrals' one.
            Assert.False(held.RansomLetterSent);
            Assert.Single(Find.LetterStack.LettersListForReading, l => l.def == SF_LetterDefOf.SF_RansomOffer);
        }

        [Fact]
        public void PayingWithTooLittleSilverOrNoHomeMapIsRefusedAndChangesNothing()
        {
            // The 2900 silver on hand is 50 short of the 2950 price.
            var game = GameWithAnOpenOffer(2900);
            DiaOption pay = RansomLetter().Choices.First();

            pay.action();
            Assert.Equal("The ransom is 2950 silver, but only 2900 silver is at hand.", Messages.Received.Last());
            Assert.Equal(2900, Silver(game));

            // The added 100 brings the silver up to 3000, enough to pay, so the second refusal can
            // only come from the missing home map.
            AddSilver(game, 100, 3);
            Current.Game.Maps.Remove(game.map);
            pay.action();
            Assert.Equal("There is no home map to pay the ransom from.", Messages.Received.Last());
            Assert.Equal(3000, Silver(game));
            Assert.False(game.colonist.Spawned);
            Assert.NotNull(RansomLetter());
            Assert.Same(game.hostile, KidnappedWorldComponent.Instance.KidnappedPawns.Single().kidnappingFaction);
        }
    }
}
