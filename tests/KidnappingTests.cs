/*
 * Each test builds a fresh TestGame, usually kidnaps a colonist through game.Kidnap, and then
 * drives the world forward. It does this with faction changes, deaths, ticks, a Scribe save and
 * load, or by generating the rescue site's map. It then checks the records in
 * KidnappedWorldComponent.Instance together with the quest, letter, world object and log lines
 * tied to each record. Log.Lines and the Find registries are static, so tests that look for log
 * output first note how many lines already exist.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace Blackout.Tests
{
    public class KidnappingTests
    {
        [Fact]
        public void CarryingAColonistOffTheMapMakesSiteQuestAndLetterAndTheCaptivesDeathFailsTheQuest()
        {
            var game = new TestGame();
            // With no faction argument, the kidnapping is credited to game.hostile, as the first
            // assertion checks.
            KidnappedPawnData data = game.Kidnap(game.colonist);

            Assert.Same(game.hostile, data.kidnappingFaction);
            Assert.Contains(data.rescueSite, Find.WorldObjects.AllWorldObjects);
            Assert.Same(SF_SitePartDefOf.SF_KidnapperCamp, data.rescueSite.parts.Single().def);
            Assert.Contains(Find.LetterStack.LettersListForReading, l => l.Label == "Colonist kidnapped" && l.lookTargets.targets.Contains(data.rescueSite));
            Quest quest = Find.QuestManager.QuestsListForReading.Single();
            Assert.Same(data.rescueQuest, quest);
            Assert.Equal("Rescue Ann", quest.name);
            Assert.Same(game.colonist, quest.PartsListForReading.OfType<QuestPart_PawnKilled>().Single().pawn);
            Assert.Same(data.rescueSite, quest.PartsListForReading.OfType<QuestPart_SiteExists>().Single().site);

            // The captive's death must fail the quest, drop the record and remove the rescue site
            // from the world, all from this one call.
            game.colonist.Kill(null);
            Assert.Equal(QuestState.EndedFailed, quest.State);
            Assert.Null(KidnappedWorldComponent.Instance.GetKidnappedData(game.colonist));
            Assert.DoesNotContain(data.rescueSite, Find.WorldObjects.AllWorldObjects);
        }

        [Fact]
        public void JoiningThePlayerRescuesACaptiveOnlyOnAHomeMap()
        {
            var game = new TestGame();
            KidnappedPawnData data = game.Kidnap(game.colonist);
            // Generating the camp map spawns the captive there, so the first faction change below
            // happens away from any home map.
            Map camp = MapGenerator.GenerateMap(data.rescueSite, 60);

            // Joining the player while standing on the camp map leaves the record in place.
            game.colonist.SetFaction(game.player);
            Assert.Same(data, KidnappedWorldComponent.Instance.KidnappedPawns.Single());

            // Once the captive is spawned on the home map, the same faction change ends the
            // kidnapping.
            GenSpawn.Spawn(game.colonist, game.map.Center, game.map);
            game.colonist.SetFaction(game.player);
            Assert.Empty(KidnappedWorldComponent.Instance.KidnappedPawns);
        }

        [Fact]
        public void TortureStartsAndWorsensByTheCaptorsHostilityAndTheDaysHeld()
        {
            // A fixed seed replaces the random generator so that the torture rolls below come out
            // the same on every run.
            Rand.Seed = 7;
            var game = new TestGame();
            Faction pirates = game.AddFaction("Pirates", permanentEnemy: true);
            pirates.SetHostileTo(game.player, true);
            KidnappedPawnData byPirates = game.Kidnap(game.colonist, pirates);
            KidnappedPawnData byRaiders = game.Kidnap(game.Spawn("Bo", game.player));
            Pawn guest = game.Spawn("Cy", game.player);
            // This kidnapping is registered directly to the neutral faction, without going through
            // game.Kidnap.
            KidnappedWorldComponent.Instance.RegisterKidnapping(guest, game.neutral);
            // Log.Lines keeps output from earlier tests, so the searches below skip the lines that
            // were already there.
            int logStart = Log.Lines.Count;

            // After five days only Ann, held by the permanent enemy, has been tortured. Bo, held
            // by the plain hostile faction, and Cy, held by neutrals, have not.
            Find.TickManager.DoTicks(5 * GenDate.TicksPerDay);
            Assert.Contains(Log.Lines.Skip(logStart), l => l.StartsWith("[Blackout] Applied Minor torture to Ann"));
            Assert.DoesNotContain(Log.Lines.Skip(logStart), l => l.Contains("torture to Bo") || l.Contains("torture to Cy"));

            // The helper backdates tickKidnapped to the wanted number of days and calls
            // ApplyTortureEffects up to 40 times until any line is logged. It returns the third
            // word of the first "[Blackout] Applied" line, so "[Blackout] Applied Minor torture to
            // Ann" gives "Minor". It returns null if nothing was applied.
            string Torture(KidnappedPawnData data, int daysHeld)
            {
                data.tickKidnapped = Find.TickManager.TicksGame - daysHeld * GenDate.TicksPerDay;
                int start = Log.Lines.Count;
                for (int roll = 0; roll < 40 && Log.Lines.Count == start; roll++) TortureManager.ApplyTortureEffects(data);
                return Log.Lines.Skip(start).FirstOrDefault(l => l.StartsWith("[Blackout] Applied"))?.Split(' ')[2];
            }
            // Permanent enemies move from nothing at day 0 through Minor, Moderate, Severe and
            // Extreme at days 1, 6, 16 and 31. Plain hostiles start only at day 10 and are still
            // at Severe by day 50. Neutrals apply nothing even after 500 days.
            Assert.Null(Torture(byPirates, 0));
            Assert.Equal("Minor", Torture(byPirates, 1));
            Assert.Equal("Moderate", Torture(byPirates, 6));
            Assert.Equal("Severe", Torture(byPirates, 16));
            Assert.Equal("Extreme", Torture(byPirates, 31));
            Assert.Null(Torture(byRaiders, 9));
            Assert.Equal("Minor", Torture(byRaiders, 10));
            Assert.Equal("Severe", Torture(byRaiders, 50));
            Assert.Null(Torture(KidnappedWorldComponent.Instance.GetKidnappedData(guest), 500));
        }

        [Fact]
        public void OnlyHostileCarriersKidnapAndAPawnIsRegisteredOnce()
        {
            var game = new TestGame();
            // A carrier whose faction is not hostile produces no record, so Kidnap returns null.
            Assert.Null(game.Kidnap(game.colonist, game.neutral));

            KidnappedPawnData first = game.Kidnap(game.Spawn("Bo", game.player));
            // Registering the same pawn a second time keeps the first record and adds no second
            // quest.
            KidnappedWorldComponent.Instance.RegisterKidnapping(first.pawn, game.neutral);
            Assert.Same(first, KidnappedWorldComponent.Instance.KidnappedPawns.Single());
            Assert.Single(Find.QuestManager.QuestsListForReading);
        }

        [Fact]
        public void RecordsAndTheirQuestComeBackFromASaveAndStillFailOnTheCaptivesDeath()
        {
            var game = new TestGame();
            KidnappedPawnData saved = game.Kidnap(game.colonist);
            // The price is changed before saving so that the load can be seen to carry it over.
            saved.RansomPrice = 450;
            string xml = Scribe.SaveGame();

            Scribe.LoadGame(xml);
            KidnappedPawnData loaded = KidnappedWorldComponent.Instance.KidnappedPawns.Single();
            // Loading builds a new record object, but its references must resolve to the same
            // pawn, faction, site and quest objects.
            Assert.NotSame(saved, loaded);
            Assert.Same(game.colonist, loaded.pawn);
            Assert.Same(game.hostile, loaded.kidnappingFaction);
            Assert.Same(saved.rescueSite, loaded.rescueSite);
            Assert.Equal(450, loaded.RansomPrice);
            Assert.Same(Find.QuestManager.QuestsListForReading.Single(), loaded.rescueQuest);
            Assert.Equal(3, loaded.rescueQuest.PartsListForReading.Count);

            // The quest's death check must still work after loading, which means it is bound to
            // the loaded pawn.
            game.colonist.Kill(null);
            Assert.Equal(QuestState.EndedFailed, loaded.rescueQuest.State);
        }

        [Fact]
        public void RecordsWhosePawnDidNotLoadAreDropped()
        {
            var game = new TestGame();
            game.Kidnap(game.colonist);
            string xml = Scribe.SaveGame();
            // Removing the pawn from the game before loading leaves the saved pawn reference with
            // nothing to resolve to.
            Current.Game.pawns.Remove(game.colonist);

            Scribe.LoadGame(xml);
            Assert.Empty(KidnappedWorldComponent.Instance.KidnappedPawns);
        }

        [Fact]
        public void TheRescueSiteMapHoldsDefendersAndTheCaptiveOnceAndCarryingTheCaptiveRescuesIt()
        {
            var game = new TestGame();
            KidnappedPawnData data = game.Kidnap(game.colonist);

            int logStart = Log.Lines.Count;
            Map camp = MapGenerator.GenerateMap(data.rescueSite, 60);
            // The captive must be spawned exactly once, and it must be announced by exactly one
            // log line.
            Assert.Single(camp.things, t => t == game.colonist);
            Assert.Single(Log.Lines.Skip(logStart), l => l.StartsWith("[Kidnapped] Spawned Ann as prisoner"));
            Assert.True(game.colonist.guest.IsPrisoner);
            Assert.Same(game.hostile, game.colonist.guest.HostFaction);
            var defenders = camp.mapPawns.AllPawnsSpawned.Where(p => p.Faction == game.hostile).ToList();
            Assert.NotEmpty(defenders);
            Assert.All(defenders, p => Assert.Same(DutyDefOf.Defend, p.mindState.duty.def));
            // Each defender guards the middle of the map.
            Assert.All(defenders, p => Assert.Equal(camp.Center, p.mindState.duty.focus));

            Pawn rescuer = game.Spawn("Cy", game.player, camp);
            // A player pawn picking up the captive rescues it: the captive joins the player, stops
            // being a prisoner and loses its record, but the site stays in the world.
            rescuer.carryTracker.TryStartCarry(game.colonist, 1);
            Assert.Same(game.player, game.colonist.Faction);
            Assert.False(game.colonist.guest.IsPrisoner);
            Assert.Empty(KidnappedWorldComponent.Instance.KidnappedPawns);
            Assert.Contains(data.rescueSite, Find.WorldObjects.AllWorldObjects);
        }
    }
}
