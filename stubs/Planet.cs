// Stand-in for the game (RimWorld.Planet, RimWorld.BaseGen and Verse.AI.Group): the world, its
// grid, world objects and sites, caravans, lords, and a plain settlement layout, written from what
// the mod calls and doing that work plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace RimWorld.Planet
{
    public class World
    {
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public List<WorldComponent> components;

        /// <summary>Makes one of each WorldComponent class of the loaded assemblies, as the game does.</summary>
        public World()
        {
            components = AppDomain.CurrentDomain.GetAssemblies().SelectMany(GameStart.TypesOf)
                .Where(t => t.IsSubclassOf(typeof(WorldComponent)) && !t.IsAbstract)
                .Select(t => (WorldComponent)Activator.CreateInstance(t, this)).ToList();
        }

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void WorldComponentTick() { }
        public virtual void ExposeData() { }
    }

    /// <summary>Tiles laid out row by row on a square of the given width.</summary>
    public class WorldGrid
    {
        public int Width = 50;
        public int TilesCount => Width * Width;
        public bool InBounds(int tile) => tile >= 0 && tile < TilesCount;

        /// <summary>
        /// Straight-line distance on a flat square. The game's world is a sphere, so distances
        /// there differ.
        /// </summary>
        public float ApproxDistanceInTiles(int firstTile, int secondTile)
        {
            int dx = firstTile % Width - secondTile % Width, dz = firstTile / Width - secondTile / Width;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    public struct PlanetTile
    {
        public int tileId;
        public static implicit operator PlanetTile(int tile) => new PlanetTile { tileId = tile };
        public static implicit operator int(PlanetTile tile) => tile.tileId;
    }

    public class WorldObject : ILoadReferenceable
    {
        private static int nextID = 1;
        public int ID = nextID++;
        public int Tile;
        public Faction Faction;
        public bool Spawned => Find.WorldObjects.AllWorldObjects.Contains(this);
        public string GetUniqueLoadID() => "WorldObject_" + ID;
    }

    public class MapParent : WorldObject
    {
        public Map Map;
        public bool HasMap => Map != null;
    }

    public class Settlement : MapParent
    {
        public string Name;
    }

    public class SitePartDef : Def { }

    public class SitePart
    {
        public SitePartDef def;
    }

    public class Site : MapParent
    {
        public List<SitePart> parts = new List<SitePart>();
        public float desiredThreatPoints;
    }

    public static class SiteMaker
    {
        /// <summary>
        /// ifHostileThenMustRemainHostile is ignored here, and the site gets a single part with no
        /// parameters. In the game that flag keeps a hostile faction hostile while the site exists.
        /// </summary>
        public static Site MakeSite(SitePartDef sitePart, int tile, Faction faction, bool ifHostileThenMustRemainHostile = true, float? threatPoints = null)
        {
            var site = new Site { Tile = tile, Faction = faction, desiredThreatPoints = threatPoints ?? 0f };
            site.parts.Add(new SitePart { def = sitePart });
            return site;
        }
    }

    public class Caravan : WorldObject
    {
        public List<Pawn> pawns = new List<Pawn>();
        public bool IsPlayerControlled => Faction == Faction.OfPlayer;
    }

    public static class CaravanUtility
    {
        public static Caravan GetCaravan(this Pawn pawn) =>
            Find.WorldObjects.AllWorldObjects.OfType<Caravan>().FirstOrDefault(c => c.pawns.Contains(pawn));
    }

    public class WorldObjectsHolder
    {
        public List<WorldObject> AllWorldObjects = new List<WorldObject>();
        public IEnumerable<Settlement> Settlements => AllWorldObjects.OfType<Settlement>();
        public void Add(WorldObject o) => AllWorldObjects.Add(o);
        public void Remove(WorldObject o) => AllWorldObjects.Remove(o);
        public bool AnyWorldObjectAt(PlanetTile tile) => AllWorldObjects.Any(o => o.Tile == tile);
    }

    public static class TileFinder
    {
        public static bool IsValidTileForNewSettlement(PlanetTile tile) =>
            Find.WorldGrid.InBounds(tile) && !Find.WorldObjects.AnyWorldObjectAt(tile);

        /// <summary>
        /// The faction argument is unused, and any free in-bounds tile passes. The game also weighs
        /// biome and terrain and keeps new settlements apart.
        /// </summary>
        public static int RandomSettlementTileFor(Faction faction)
        {
            for (int i = 0; i < 1000; i++)
            {
                int tile = Rand.Range(0, Find.WorldGrid.TilesCount);
                if (IsValidTileForNewSettlement(tile)) return tile;
            }
            return -1;
        }
    }
}

namespace RimWorld.BaseGen
{
    public class ResolveParams
    {
        public CellRect rect;
        public Faction faction;
        public float? threatPoints;
        public float? settlementPawnGroupPoints;
    }

    public class SymbolStack
    {
        public Stack<(string symbol, ResolveParams parms)> stack = new Stack<(string, ResolveParams)>();
        public void Push(string symbol, ResolveParams resolveParams) => stack.Push((symbol, resolveParams));
    }

    public class GlobalSettings
    {
        public Map map;
        public int minBuildings;
        public int minBarracks;
    }

    /// <summary>
    /// Plain version of the game's base generator: "settlement" builds minBuildings walled, roofed
    /// rooms of 7 by 7 cells in a row across the middle of the rect.
    /// </summary>
    public static class BaseGen
    {
        public static GlobalSettings globalSettings = new GlobalSettings();
        public static SymbolStack symbolStack = new SymbolStack();

        public static void Generate()
        {
            Map map = globalSettings.map;
            while (symbolStack.stack.Count > 0)
            {
                var (symbol, parms) = symbolStack.stack.Pop();
                // Symbols other than "settlement" are dropped with no effect. The game resolves
                // each symbol into further symbols, and its settlements also get doors, furniture
                // and pawns.
                if (symbol != "settlement") continue;
                int rooms = Math.Max(1, globalSettings.minBuildings);
                IntVec3 center = parms.rect.CenterCell;
                for (int i = 0; i < rooms; i++)
                {
                    var room = CellRect.CenteredOn(center + new IntVec3((i - rooms / 2) * 8, 0, 0), 7, 7).ClipInsideMap(map);
                    foreach (var c in room)
                    {
                        map.SetRoof(c, true);
                        map.SetWall(c, c.x == room.minX || c.x == room.maxX || c.z == room.minZ || c.z == room.maxZ);
                    }
                }
            }
        }
    }
}

namespace Verse.AI.Group
{
    /// <summary>
    /// No transitions are kept, so a lord stays in its starting toil. The game's graphs move
    /// between toils through transitions.
    /// </summary>
    public class StateGraph
    {
        public List<LordToil> lordToils = new List<LordToil>();
        public LordToil StartingToil { get; set; }
        public void AddToil(LordToil toil) => lordToils.Add(toil);
    }

    public abstract class LordJob : IExposable
    {
        public Lord lord;
        public abstract StateGraph CreateGraph();
        public virtual void ExposeData() { }
    }

    public class LordToil
    {
        public Lord lord;
        public virtual void UpdateAllDuties() { }
    }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public StateGraph Graph;
        public LordToil CurLordToil;
        public List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        /// <summary>Builds the job's graph, enters its starting toil and gives the pawns their duties.</summary>
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob };
            lordJob.lord = lord;
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            map.lords.Add(lord);
            lord.Graph = lordJob.CreateGraph();
            lord.Graph.lordToils.ForEach(t => t.lord = lord);
            lord.CurLordToil = lord.Graph.StartingToil;
            lord.CurLordToil?.UpdateAllDuties();
            return lord;
        }
    }
}
