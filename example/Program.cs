// The example: does the game's part (loads the mod folder through the stand-in's start-up, makes a
// world and a home map) and plays the mod's jobs through the game's own calls. The stand-in prints
// the Log, letters and messages; this program prints the figures the mod changes.
using System;
using System.IO;
using System.Linq;
using Blackout;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Set once in Main after the home map is made. Spawn and Silver read it, so they may only
        /// run after that.
        /// </summary>
        private static Map home;

        public static void Main()
        {
            // Walks up from the program's folder to the first folder that holds About/About.xml,
            // and takes that folder as the mod folder.
            var modFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(modFolder.FullName, "About", "About.xml"))) modFolder = modFolder.Parent;
            // This has to come before new Game(). The World built inside Game makes one instance
            // of each WorldComponent class in the loaded assemblies, so the mod's
            // KidnappedWorldComponent exists only if its assembly is already loaded.
            GameStart.LoadMod(modFolder.FullName);

            Current.Game = new Game();
            Rand.Seed = 1; // as the game seeds its random numbers from the world's seed
            Faction player = AddFaction("Colony", isPlayer: true);
            Faction raiders = AddFaction("Raiders");
            raiders.SetHostileTo(player, true);
            AddFaction("Traders");
            var colony = new Settlement { Tile = 0, Faction = player };
            Find.WorldObjects.Add(colony);
            Find.WorldObjects.Add(new Settlement { Tile = 12, Faction = raiders });
            // A Settlement has no site parts, so no GenSteps run, and the 50 by 50 home map gets
            // no walls or roofs.
            home = MapGenerator.GenerateMap(colony, 50);
            Pawn ann = Spawn("Ann", player), bo = Spawn("Bo", player), cy = Spawn("Cy", player);
            // Two stacks of 2000 and 2500 silver are placed count / 500 cells east of the centre,
            // that is 4 and 5 cells away, so Silver() starts at 4500.
            foreach (int count in new[] { 2000, 2500 })
            {
                Thing silver = ThingMaker.MakeThing(ThingDefOf.Silver);
                silver.stackCount = count;
                GenSpawn.Spawn(silver, home.Center + new IntVec3(count / 500, 0, 0), home);
            }

            Step("1. Ann takes stun hits until she is knocked out");
            // Each pass deals 40 stun damage and prints the consciousness-loss severity, shown as
            // 0 while that hediff is absent. The loop stops once the knocked-out hediff appears.
            while (!ann.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut))
            {
                ann.TakeDamage(new DamageInfo(SF_DamageDefOf.SF_StunDamage, 40f));
                Console.WriteLine($"consciousness loss {ann.health.hediffSet.GetFirstHediffOfDef(SF_HediffDefOf.SF_ConsciousnessLoss)?.Severity ?? 0f:F2}, downed {ann.Downed}");
            }
            Find.TickManager.DoTicks(3600);
            Console.WriteLine($"after 3600 ticks: knocked out {ann.health.hediffSet.HasHediff(SF_HediffDefOf.SF_KnockedOut)}, downed {ann.Downed}, Fortitude XP {ann.skills.GetSkill(SF_SkillDefOf.SF_Fortitude).xpSinceLastLevel}");

            Step("2. A raider carries Ann off the map");
            Kidnap(ann, raiders);

            // Saving and loading come right after the kidnapping, so the ransom steps below work
            // on the records read back from the save.
            Step("5. The game is saved and loaded");
            string save = Scribe.SaveGame();
            Scribe.LoadGame(save);
            Console.WriteLine($"saved {save.Length} characters; loaded records: {string.Join(", ", KidnappedWorldComponent.Instance.KidnappedPawns.Select(k => $"{k.pawn.LabelShort} held by {k.kidnappingFaction.Name}, site at tile {k.rescueSite.Tile}, quest '{k.rescueQuest.name}'"))}");

            Step("3. Two weeks pass: the ransom offer (day 3) and torture (from day 10); the ransom is paid");
            Find.TickManager.DoTicks(14 * GenDate.TicksPerDay);
            Console.WriteLine($"Ann's injuries: {string.Join(", ", ann.health.hediffSet.hediffs.Select(h => h.def.defName))}");
            // Single() throws unless the stack holds exactly one ChoiceLetter, so the ransom offer
            // must be the only choice letter sent by then.
            var offer = Find.LetterStack.LettersListForReading.OfType<ChoiceLetter>().Single();
            // RansomLetter's Choices yields the pay option first and the refuse option second.
            DiaOption pay = offer.Choices.First();
            Console.WriteLine($"choosing '{pay.text}'; silver before {Silver()}");
            // Runs the pay action directly, as clicking the option would. It pays and removes the
            // letter once Ann is no longer held.
            pay.action();
            Console.WriteLine($"silver after {Silver()}; Ann on the home map {ann.Map == home}, faction {ann.Faction.Name}, records {KidnappedWorldComponent.Instance.KidnappedPawns.Count}");

            Step("4. Bo is kidnapped; the rescue site's map is generated and Cy carries Bo off");
            Site site = Kidnap(bo, raiders).rescueSite;
            // Generating the site's 60 by 60 map runs only the GenSteps linked to its site part,
            // in their order.
            Map camp = MapGenerator.GenerateMap(site, 60);
            Console.WriteLine($"Bo on the camp map {bo.Map == camp}, prisoner of {bo.guest.HostFaction.Name}; defenders on Defend duty: {camp.mapPawns.AllPawnsSpawned.Count(p => p.mindState.duty?.def == DutyDefOf.Defend)}");
            GenSpawn.Spawn(cy, camp.Center, camp);
            cy.carryTracker.TryStartCarry(bo, 1);
            Console.WriteLine($"Bo's faction {bo.Faction.Name}, prisoner {bo.guest.IsPrisoner}, records {KidnappedWorldComponent.Instance.KidnappedPawns.Count}");
        }

        private static void Step(string title) => Console.WriteLine($"{Environment.NewLine}=== {title}");

        private static Faction AddFaction(string name, bool isPlayer = false)
        {
            // The FactionDef is built in code rather than read from the def files, and the faction
            // is registered with the FactionManager.
            var faction = new Faction(new FactionDef { defName = name, isPlayer = isPlayer }, name);
            Find.FactionManager.Add(faction);
            return faction;
        }

        private static Pawn Spawn(string name, Faction faction)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(name, faction);
            GenSpawn.Spawn(pawn, home.Center, home);
            return pawn;
        }

        private static KidnappedPawnData Kidnap(Pawn captive, Faction by)
        {
            // The raider spawns at the home map's centre, the captive is downed and picked up, and
            // the raider leaves the map. The record read next is expected to exist once ExitMap
            // returns.
            Pawn raider = Spawn("Raider", by);
            HealthUtility.DamageUntilDowned(captive);
            raider.carryTracker.TryStartCarry(captive, 1);
            raider.ExitMap();
            KidnappedPawnData data = KidnappedWorldComponent.Instance.GetKidnappedData(captive);
            Console.WriteLine($"record: {captive.LabelShort} held by {data.kidnappingFaction.Name}; site {data.rescueSite.parts[0].def.defName} at tile {data.rescueSite.Tile}; quest '{data.rescueQuest.name}' with {string.Join(", ", data.rescueQuest.PartsListForReading.Select(p => p.GetType().Name))}");
            return data;
        }

        /// <summary>
        /// Counts silver on the home map only, summing the stack counts.
        /// </summary>
        private static int Silver() => home.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount);
    }
}
