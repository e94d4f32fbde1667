// A plain stand-in for the game's Verse namespace: not the game, only what the mod and its start call.
// A map is one section; things are placed by their Position cell; graphics record what they print.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool InBounds(Map map)
        {
            return x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        }

        public static bool operator ==(IntVec3 a, IntVec3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(IntVec3 a, IntVec3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is IntVec3 other && this == other;
        }

        public override int GetHashCode()
        {
            return (x * 397 + y) * 397 + z;
        }
    }

    public struct IntVec2
    {
        public int x;
        public int z;

        public IntVec2(int x, int z)
        {
            this.x = x;
            this.z = z;
        }
    }

    public struct Rot4
    {
    }

    public static class GenAdj
    {
        public static IEnumerable<IntVec3> CellsAdjacentCardinal(Thing t)
        {
            return CellsAdjacentCardinal(t.Position, t.Rotation, t.def.size);
        }

        /// <summary>
        /// The rotation is ignored here; the game turns the footprint by it, so a turned thing that
        /// is wider than it is deep gets other neighbour cells there.
        /// </summary>
        public static IEnumerable<IntVec3> CellsAdjacentCardinal(IntVec3 center, Rot4 rot, IntVec2 size)
        {
            int minX = center.x - (size.x - 1) / 2;
            int minZ = center.z - (size.z - 1) / 2;
            for (int i = 0; i < size.x; i++)
            {
                yield return new IntVec3(minX + i, center.y, minZ - 1);
                yield return new IntVec3(minX + i, center.y, minZ + size.z);
            }
            for (int i = 0; i < size.z; i++)
            {
                yield return new IntVec3(minX - 1, center.y, minZ + i);
                yield return new IntVec3(minX + size.x, center.y, minZ + i);
            }
        }
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllSubclassesNonAbstract(this Type baseType)
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract);
        }
    }

    public static class GenList
    {
        private static readonly Random random = new Random();

        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T item = list[i];
                list[i] = list[j];
                list[j] = item;
            }
        }
    }

    public static class Log
    {
        public static void Error(string text)
        {
            Console.Error.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.Error.WriteLine(text);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class ThingDef
    {
        public string defName;
        public IntVec2 size = new IntVec2(1, 1);
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        public Rot4 Rotation;
        public Map Map;
        public bool Destroyed;

        public bool Spawned => Map != null;

        public virtual void SpawnSetup(Map map)
        {
            Map = map;
            map.thingGrid.ThingsListAt(Position).Add(this);
        }

        public virtual void DeSpawn()
        {
            Map.thingGrid.ThingsListAt(Position).Remove(this);
            Map = null;
        }

        /// <summary>
        /// This stub despawns every time, so destroying an unspawned thing throws on its null Map;
        /// the game despawns only a spawned thing.
        /// </summary>
        public void Destroy()
        {
            DeSpawn();
            Destroyed = true;
        }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp
        {
            return comps.OfType<T>().FirstOrDefault();
        }

        public override void SpawnSetup(Map map)
        {
            base.SpawnSetup(map);
            comps.ForEach(comp => comp.PostSpawnSetup(false));
        }

        public override void DeSpawn()
        {
            Map map = Map;
            base.DeSpawn();
            comps.ForEach(comp => comp.PostDeSpawn(map));
        }

        public string GetInspectString()
        {
            return string.Join("\n", comps.Select(comp => comp.CompInspectStringExtra()).Where(text => text != null));
        }
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void PostSpawnSetup(bool respawningAfterLoad)
        {
        }

        public virtual void PostDeSpawn(Map map)
        {
        }

        public virtual string CompInspectStringExtra()
        {
            return null;
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// Always makes a ThingWithComps and sets props directly; the game makes the def's
        /// thingClass and sets up each comp through its Initialize call.
        /// </summary>
        public static ThingWithComps MakeThing(ThingDef def)
        {
            ThingWithComps thing = new ThingWithComps { def = def };
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = thing;
                comp.props = props;
                thing.comps.Add(comp);
            }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
        {
            return (thing as ThingWithComps)?.GetComp<T>();
        }
    }

    public static class ThingUtility
    {
        public static bool DestroyedOrNull(this Thing thing)
        {
            return thing == null || thing.Destroyed;
        }
    }

    public class Map
    {
        public IntVec3 Size;
        public ThingGrid thingGrid = new ThingGrid();
        public GameConditionManager gameConditionManager = new GameConditionManager();
        public List<MapComponent> components;
        public MapDrawer mapDrawer;

        public Map(IntVec3 size)
        {
            Size = size;
            components = typeof(MapComponent).AllSubclassesNonAbstract().Select(type => (MapComponent)Activator.CreateInstance(type, this)).ToList();
            mapDrawer = new MapDrawer(this);
        }

        public T GetComponent<T>() where T : MapComponent
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void MapPostTick()
        {
            components.ForEach(component => component.MapComponentTick());
        }
    }

    public abstract class MapComponent
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick()
        {
        }
    }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> things = new Dictionary<IntVec3, List<Thing>>();

        public IEnumerable<Thing> AllThings => things.Values.SelectMany(list => list);

        /// <summary>
        /// Any cell, even one out of bounds, gets a list made on demand; the game's grid holds only
        /// the map's cells and gives an empty list with an error outside them.
        /// </summary>
        public List<Thing> ThingsListAt(IntVec3 c)
        {
            if (!things.TryGetValue(c, out List<Thing> list))
            {
                things[c] = list = new List<Thing>();
            }
            return list;
        }
    }

    [Flags]
    public enum MapMeshFlag
    {
        None = 0,
        Things = 1,
        PowerGrid = 2
    }

    public class MapDrawer
    {
        public Section section;

        public MapDrawer(Map map)
        {
            section = new Section(map);
        }

        public void MapMeshDirty(IntVec3 loc, MapMeshFlag dirtyFlags)
        {
            section.dirtyFlags |= dirtyFlags;
        }

        public void MapMeshDrawerUpdate_First()
        {
            foreach (SectionLayer layer in section.layers.Where(layer => (layer.relevantChangeTypes & section.dirtyFlags) != 0))
            {
                layer.Regenerate();
            }
            section.dirtyFlags = MapMeshFlag.None;
        }
    }

    public class Section
    {
        public Map map;
        public MapMeshFlag dirtyFlags;
        public List<SectionLayer> layers;

        public Section(Map map)
        {
            this.map = map;
            layers = typeof(SectionLayer).AllSubclassesNonAbstract().Select(type => (SectionLayer)Activator.CreateInstance(type, this)).ToList();
        }
    }

    public abstract class SectionLayer
    {
        protected Section section;
        public MapMeshFlag relevantChangeTypes;
        public Dictionary<Thing, Graphic> printed = new Dictionary<Thing, Graphic>();

        protected SectionLayer(Section section)
        {
            this.section = section;
        }

        public virtual void DrawLayer()
        {
        }

        public abstract void Regenerate();
    }

    public abstract class SectionLayer_Things : SectionLayer
    {
        protected SectionLayer_Things(Section section) : base(section)
        {
        }

        /// <summary>
        /// Prints every thing on the map; the game prints only things whose cell lies in this
        /// section and skips ones hidden by fog or without a mesh drawer.
        /// </summary>
        public override void Regenerate()
        {
            printed.Clear();
            foreach (Thing thing in section.map.thingGrid.AllThings)
            {
                TakePrintFrom(thing);
            }
        }

        protected abstract void TakePrintFrom(Thing t);
    }

    public static class OverlayDrawHandler
    {
        public static bool ShouldDrawPowerGrid;
    }

    public class Graphic
    {
        public string path;

        public virtual void Print(SectionLayer layer, Thing thing, float extraRotation)
        {
            layer.printed[thing] = this;
        }
    }

    public class Graphic_Single : Graphic
    {
    }

    public class Graphic_Linked : Graphic
    {
    }

    public enum LinkDrawerType
    {
        None,
        Basic
    }

    public static class GraphicDatabase
    {
        /// <summary>
        /// Makes a new graphic on each call and ignores the shader; the game caches graphics, so
        /// equal requests give back the same one.
        /// </summary>
        public static T Get<T>(string path, Shader shader) where T : Graphic, new()
        {
            return new T { path = path };
        }
    }

    public static class GraphicUtility
    {
        public static Graphic WrapLinked(Graphic subGraphic, LinkDrawerType linkDrawerType)
        {
            // The link type is ignored; the game picks the wrapper class by it.
            return new Graphic_Linked { path = subGraphic.path };
        }
    }

    public static class ShaderDatabase
    {
        public static Shader MetaOverlay = new Shader();
    }
}
