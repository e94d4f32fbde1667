/*
 * Builds the things the example and the tests work with. Three ThingDefs are filled by reflection
 * from Defs/ThingDefs.xml beside the program. Two more are made in code: an ordinary trader, used
 * as a generator or consumer, and an ordinary battery. Helpers spawn things on a new 8 by 8 map
 * and tie chosen things into one PowerNet by list, not by where they stand.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Parallel_PowerGrid;
using RimWorld;
using Verse;

/// <summary>
/// The game's part: the mod's defs read from Defs/, the game's own buildings, spawning and grids.
/// </summary>
public static class Host
{
    // Read once, before the defs below that are taken from it.
    private static readonly XElement ModDefs = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Defs", "ThingDefs.xml")).Root;
    /// <summary>
    /// Each call throws if the XML has no ThingDef with that defName, or has two, and that throw
    /// surfaces as a TypeInitializationException on the first use of Host.
    /// </summary>
    public static readonly ThingDef Conduit = ModDef("ParaConduit");
    public static readonly ThingDef Socket = ModDef("ParaSocket");
    public static readonly ThingDef ParaBattery = ModDef("ParaBattery");
    public static readonly ThingDef Powered = new ThingDef { comps = { new CompProperties_Power { compClass = typeof(CompPowerTrader) } } };
    public static readonly ThingDef Battery = new ThingDef { comps = { new CompProperties_Battery { compClass = typeof(CompPowerBattery) } } };

    public static Map NewMap()
    {
        // The game loads the mod and runs its [StaticConstructorOnStartup] classes before it makes a map.
        RuntimeHelpers.RunClassConstructor(typeof(ParaOverlay).TypeHandle);
        return new Map(new IntVec3(8, 1, 8));
    }

    public static ThingWithComps Spawn(Map map, ThingDef def, int x, int z = 0)
    {
        return (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(def), new IntVec3(x, 0, z), map);
    }

    public static ThingWithComps SpawnPowered(Map map, float watts, int x, int z)
    {
        ThingWithComps thing = Spawn(map, Powered, x, z);
        thing.GetComp<CompPowerTrader>().PowerOutput = watts;
        return thing;
    }

    public static PowerNet Grid(params ThingWithComps[] things)
    {
        // Takes every CompPower on the given things, a socket's CompPowerTrader included, so a
        // socket joins the grid as one more trader; the PowerNet sets each comp's transNet, which
        // SocketNet matches sockets by.
        return new PowerNet(things.SelectMany(thing => thing.comps.OfType<CompPower>()));
    }

    private static ThingDef ModDef(string defName)
    {
        XElement def = ModDefs.Elements("ThingDef").Single(e => (string)e.Element("defName") == defName);
        ThingDef thingDef = new ThingDef { defName = defName };
        foreach (XElement entry in def.Element("comps").Elements("li"))
        {
            // Each li names its CompProperties class in its Class attribute; each child element
            // then sets the public field of that name, a Type field through TypeNamed and any
            // other through Convert.ChangeType with the invariant culture, so "0.5" reads alike
            // under any locale.
            CompProperties props = (CompProperties)Activator.CreateInstance(TypeNamed((string)entry.Attribute("Class")));
            foreach (XElement field in entry.Elements())
            {
                FieldInfo info = props.GetType().GetField(field.Name.LocalName);
                info.SetValue(props, info.FieldType == typeof(Type) ? TypeNamed(field.Value) : Convert.ChangeType(field.Value, info.FieldType, CultureInfo.InvariantCulture));
            }
            thingDef.comps.Add(props);
        }
        return thingDef;
    }

    private static Type TypeNamed(string name)
    {
        // A name matches either a full type name or that name under RimWorld, so a def may write
        // CompProperties_Battery bare; Single throws when no type, or more than one, matches.
        return new[] { typeof(Map).Assembly, typeof(ParaNet).Assembly }.SelectMany(a => a.GetTypes()).Single(t => t.FullName == name || t.FullName == "RimWorld." + name);
    }
}
