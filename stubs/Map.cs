// Stand-in for the game (RimWorld's Verse assembly): the game object, Find, ticks, maps, cells,
// rooms and map generation, written from what the mod calls and doing that work plainly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using Verse.AI.Group;

namespace Verse
{
    public class Game
    {
        public World World = new World();
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public QuestManager questManager = new QuestManager();
        public SignalManager signalManager = new SignalManager();
        public FactionManager factionManager = new FactionManager();
        public List<Map> Maps = new List<Map>();
        public List<Pawn> pawns = new List<Pawn>();
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static World World => Current.Game?.World;
        public static WorldObjectsHolder WorldObjects => World.worldObjects;
        public static WorldGrid WorldGrid => World.grid;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static QuestManager QuestManager => Current.Game.questManager;
        public static SignalManager SignalManager => Current.Game.signalManager;
        public static Map AnyPlayerHomeMap => Current.Game.Maps.FirstOrDefault(m => m.IsPlayerHome);
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>Advances one tick: world components, then the health of every living pawn.</summary>
        public void DoSingleTick()
        {
            // Only world components and pawn health tick here. The game's tick also runs maps,
            // things, jobs and lords, so nothing else changes with time in this stub.
            TicksGame++;
            foreach (var component in Find.World.components) component.WorldComponentTick();
            foreach (var pawn in Current.Game.pawns.ToList()) pawn.health.HealthTick();
        }

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++) DoSingleTick();
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => $"({x}, {y}, {z})";

        public static IntVec3 FromString(string text)
        {
            var parts = text.Trim('(', ')').Split(',').Select(p => int.Parse(p.Trim())).ToArray();
            return new IntVec3(parts[0], parts[1], parts[2]);
        }
    }

    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;

        public static CellRect CenteredOn(IntVec3 center, int width, int height)
        {
            int minX = center.x - width / 2, minZ = center.z - height / 2;
            return new CellRect { minX = minX, minZ = minZ, maxX = minX + width - 1, maxZ = minZ + height - 1 };
        }

        public CellRect ClipInsideMap(Map map) => new CellRect
        {
            minX = Math.Max(minX, 0), minZ = Math.Max(minZ, 0),
            maxX = Math.Min(maxX, map.Size.x - 1), maxZ = Math.Min(maxZ, map.Size.z - 1)
        };

        public IntVec3 CenterCell => new IntVec3((minX + maxX + 1) / 2, 0, (minZ + maxZ + 1) / 2);

        public IEnumerable<IntVec3> Cells
        {
            get
            {
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        yield return new IntVec3(x, 0, z);
            }
        }

        public IEnumerator<IntVec3> GetEnumerator() => Cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Room
    {
        public bool TouchesMapEdge;
        public List<IntVec3> Cells = new List<IntVec3>();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IEnumerable<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>();
        public bool AnyColonistSpawned => AllPawnsSpawned.Any(p => p.IsColonist);
    }

    public class ListerThings
    {
        private readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> ThingsOfDef(ThingDef def) => map.things.Where(t => t.def == def).ToList();
    }

    /// <summary>
    /// A square map of cells with walls (impassable), roofs and the things spawned on it. Rooms are
    /// the 4-connected areas of passable cells, worked out again whenever a wall changes.
    /// </summary>
    public class Map
    {
        public MapParent Parent;
        public IntVec3 Size;
        public List<Thing> things = new List<Thing>();
        public MapPawns mapPawns;
        public ListerThings listerThings;
        public List<Lord> lords = new List<Lord>();
        private readonly bool[] walls;
        private readonly bool[] roofs;
        private Room[] rooms;

        public Map(MapParent parent, int size)
        {
            Parent = parent;
            Size = new IntVec3(size, 1, size);
            walls = new bool[size * size];
            roofs = new bool[size * size];
            mapPawns = new MapPawns(this);
            listerThings = new ListerThings(this);
        }

        public int Tile => Parent.Tile;
        public bool IsPlayerHome => Parent is Settlement s && s.Faction == Faction.OfPlayer;
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public IEnumerable<IntVec3> AllCells => new CellRect { maxX = Size.x - 1, maxZ = Size.z - 1 }.Cells;
        private int Index(IntVec3 c) => c.z * Size.x + c.x;

        public bool IsWall(IntVec3 c) => walls[Index(c)];
        public bool IsRoofed(IntVec3 c) => roofs[Index(c)];
        public void SetRoof(IntVec3 c, bool roofed) => roofs[Index(c)] = roofed;

        public void SetWall(IntVec3 c, bool wall)
        {
            walls[Index(c)] = wall;
            rooms = null;
        }

        public Room RoomAt(IntVec3 c)
        {
            if (rooms == null) BuildRooms();
            return rooms[Index(c)];
        }

        private void BuildRooms()
        {
            rooms = new Room[walls.Length];
            foreach (var start in AllCells.Where(c => !IsWall(c) && rooms[Index(c)] == null))
            {
                var room = new Room();
                var open = new Stack<IntVec3>();
                open.Push(start);
                rooms[Index(start)] = room;
                while (open.Count > 0)
                {
                    var c = open.Pop();
                    room.Cells.Add(c);
                    if (c.x == 0 || c.z == 0 || c.x == Size.x - 1 || c.z == Size.z - 1) room.TouchesMapEdge = true;
                    foreach (var n in new[] { new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1) }.Select(d => c + d))
                    {
                        if (n.InBounds(this) && !IsWall(n) && rooms[Index(n)] == null)
                        {
                            rooms[Index(n)] = room;
                            open.Push(n);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The body is empty here, while the game's FinalizeInit sets up the map's grids and
        /// managers. NoInlining keeps calls going through the method so that a Harmony patch on it
        /// still runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeInit() { }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && !map.IsWall(c);
        public static bool Roofed(this IntVec3 c, Map map) => map.IsRoofed(c);
        public static Room GetRoom(this IntVec3 c, Map map) => c.InBounds(map) ? map.RoomAt(c) : null;
        /// <summary>The stand-in has no fog of war.</summary>
        public static bool Fogged(this IntVec3 c, Map map) => false;
    }

    public static class GenRadial
    {
        /// <summary>
        /// Cells come row by row from the lowest z. The game yields them ordered by distance from
        /// the centre, so code that takes the first fitting cell can get a different one here.
        /// </summary>
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0))
                        yield return center + new IntVec3(dx, 0, dz);
        }
    }

    public static class CellFinder
    {
        public static IntVec3 RandomCell(Map map) => new IntVec3(Rand.Range(0, map.Size.x), 0, Rand.Range(0, map.Size.z));
    }

    public static class MapGenerator
    {
        /// <summary>Makes the parent's map: runs the GenSteps linked to its site parts in order, then FinalizeInit.</summary>
        public static Map GenerateMap(MapParent parent, int size)
        {
            // The game takes a size vector and runs its map generator def's own steps. Here only
            // site-linked GenSteps run, so a settlement map such as the home map stays free of
            // walls and roofs.
            var map = new Map(parent, size);
            parent.Map = map;
            Current.Game.Maps.Add(map);
            var partDefs = (parent as Site)?.parts.Select(p => p.def).ToList() ?? new List<SitePartDef>();
            foreach (var step in DefDatabase<GenStepDef>.AllDefs.Where(g => partDefs.Contains(g.linkWithSite)).OrderBy(g => g.order))
            {
                step.genStep.Generate(map, default);
            }
            map.FinalizeInit();
            return map;
        }
    }
}
