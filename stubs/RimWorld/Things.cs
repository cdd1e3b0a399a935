/*
 * Stand-in of the game, not the game: things, one map with its grids, spawning, frames, the
 * selector and the sketch floor check. Every method that the mod patches is kept from inlining so
 * that Harmony's patch runs, and keeps the parameter names that the patches use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse
{
    public record struct IntVec3(int x, int y, int z)
    {
        public override string ToString()
        {
            return "(" + x + ", " + z + ")";
        }
    }

    public struct Rot4
    {
    }

    public enum WipeMode
    {
        Vanish,
        FullRefund
    }

    public enum DestroyMode
    {
        Vanish,
        Refund
    }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        public Map Map;
        public bool Destroyed;
        public int HitPoints;

        /// <summary>
        /// A new thing starts at its def's MaxHitPoints.
        /// </summary>
        public virtual void PostMake()
        {
            HitPoints = (int)(def.statBases?.FirstOrDefault(s => s.stat.defName == "MaxHitPoints")?.value ?? 0f);
        }

        /// <summary>
        /// Takes the thing off its map; a thing already destroyed is left as it is.
        /// </summary>
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed)
            {
                return;
            }
            Map?.things.Remove(this);
            Destroyed = true;
        }

        public override string ToString()
        {
            return def.defName;
        }
    }

    public class Building : Thing
    {
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)System.Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            return Spawn(ThingMaker.MakeThing(def), loc, map, new Rot4(), wipeMode);
        }

        /// <summary>
        /// Clears the other things from the cell, refunding them for FullRefund, and puts the new
        /// thing there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish,
            bool respawningAfterLoad = false, bool forbidLeavings = false)
        {
            foreach (Thing other in map.ThingsAt(loc).ToList())
            {
                other.Destroy(wipeMode == WipeMode.FullRefund ? DestroyMode.Refund : DestroyMode.Vanish);
            }
            newThing.Position = loc;
            newThing.Map = map;
            map.things.Add(newThing);
            return newThing;
        }
    }

    public class Map
    {
        public const int Size = 250;

        public readonly List<Thing> things = new List<Thing>();
        public readonly TerrainGrid terrainGrid = new TerrainGrid();
        public readonly RoofGrid roofGrid = new RoofGrid();
        public readonly AreaManager areaManager = new AreaManager();

        public IEnumerable<Thing> ThingsAt(IntVec3 c)
        {
            return things.Where(t => t.Position == c);
        }
    }

    public class TerrainGrid
    {
        private readonly Dictionary<IntVec3, TerrainDef> grid = new Dictionary<IntVec3, TerrainDef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTerrain(IntVec3 c, TerrainDef newTerr)
        {
            grid[c] = newTerr;
        }

        public TerrainDef TerrainAt(IntVec3 c)
        {
            return grid.TryGetValue(c, out TerrainDef terrain) ? terrain : null;
        }
    }

    public class RoofGrid
    {
        private readonly Dictionary<IntVec3, RoofDef> grid = new Dictionary<IntVec3, RoofDef>();

        public void SetRoof(IntVec3 c, RoofDef def)
        {
            grid[c] = def;
        }

        public RoofDef RoofAt(IntVec3 c)
        {
            return grid.TryGetValue(c, out RoofDef roof) ? roof : null;
        }
    }

    public class AreaManager
    {
        public readonly Area NoRoof = new Area();
    }

    public class Area
    {
        private readonly HashSet<IntVec3> cells = new HashSet<IntVec3>();

        public bool this[IntVec3 c]
        {
            get { return cells.Contains(c); }
            set { if (value) cells.Add(c); else cells.Remove(c); }
        }
    }

    public static class Find
    {
        public static Selector Selector = new Selector();
    }
}

namespace RimWorld
{
    public class Selector
    {
        public readonly List<object> SelectedObjects = new List<object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select(object obj)
        {
            if (!SelectedObjects.Contains(obj))
            {
                SelectedObjects.Add(obj);
            }
        }

        public void Deselect(object obj)
        {
            SelectedObjects.Remove(obj);
        }
    }

    /// <summary>
    /// A construction site; its def (Frame_ and the built def's name) names what it builds.
    /// </summary>
    public class Frame : Building
    {
        /// <summary>
        /// The frame goes, and the thing it builds is spawned on its cell, or its terrain laid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteConstruction()
        {
            IntVec3 cell = Position;
            Map map = Map;
            Destroy();
            if (def.entityDefToBuild is TerrainDef terrain)
            {
                map.terrainGrid.SetTerrain(cell, terrain);
            }
            else
            {
                GenSpawn.Spawn((ThingDef)def.entityDefToBuild, cell, map);
            }
        }
    }
}

namespace RimWorld.SketchGen
{
    public static class SketchGenUtility
    {
        /// <summary>
        /// A floor is allowed in a sketch when it can be built, that is when it has a cost list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsFloorAllowed(TerrainDef floor)
        {
            return floor.costList != null;
        }
    }
}
