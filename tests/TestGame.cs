/*
 * Builds a fresh game for tests by loading the mod from the folder found above the test binaries,
 * then creating a player, a hostile and a neutral faction, a home and an enemy settlement, the
 * home map and one colonist. Each constructor call replaces Current.Game, so the fields describe
 * the latest instance. Kidnap uses Spawn to stage a raider carrying a downed captive off the map,
 * then returns the kidnapping record for that captive.
 */
using System.IO;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blackout.Tests
{
    /// <summary>Loads the mod folder as the game does and starts a new game with a home map.</summary>
    public class TestGame
    {
        public Faction player, hostile, neutral;
        public Settlement home, enemyBase;
        public Map map;
        public Pawn colonist;

        public static string ModFolder
        {
            get
            {
                var dir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public TestGame()
        {
            GameStart.LoadMod(ModFolder);
            Current.Game = new Game();
            player = AddFaction("Colony", isPlayer: true);
            hostile = AddFaction("Raiders");
            hostile.SetHostileTo(player, true);
            neutral = AddFaction("Traders");
            home = new Settlement { Tile = 0, Faction = player };
            enemyBase = new Settlement { Tile = 12, Faction = hostile };
            Find.WorldObjects.Add(home);
            Find.WorldObjects.Add(enemyBase);
            map = MapGenerator.GenerateMap(home, 40);
            colonist = Spawn("Ann", player);
        }

        public Faction AddFaction(string name, bool isPlayer = false, bool permanentEnemy = false)
        {
            var faction = new Faction(new FactionDef { defName = name, isPlayer = isPlayer, permanentEnemy = permanentEnemy }, name);
            Find.FactionManager.Add(faction);
            return faction;
        }

        public Pawn Spawn(string name, Faction faction, Map on = null)
        {
            var pawn = PawnGenerator.GeneratePawn(name, faction);
            // Spawns at the map's centre, using the home map when on is null.
            GenSpawn.Spawn(pawn, (on ?? map).Center, on ?? map);
            return pawn;
        }

        /// <summary>A hostile raider downs and carries the captive off the home map.</summary>
        public KidnappedPawnData Kidnap(Pawn captive, Faction by = null)
        {
            // No map is passed, so the raider spawns on the home map.
            Pawn raider = Spawn("Raider", by ?? hostile);
            HealthUtility.DamageUntilDowned(captive);
            raider.carryTracker.TryStartCarry(captive, 1);
            raider.ExitMap();
            // Looked up only after the raider has left the map carrying the captive.
            return KidnappedWorldComponent.Instance.GetKidnappedData(captive);
        }
    }
}
