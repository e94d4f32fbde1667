using System;
using Parallel_PowerGrid;
using RimWorld;
using Verse;

// Two grids: A with a 300 W generator, B with a 500 W consumer and a half-full battery, each with
// a socket; para conduits and a network battery join the sockets.
Map map = Host.NewMap();
ThingWithComps socketA = Host.Spawn(map, Host.Socket, 0);
Host.Grid(socketA, Host.SpawnPowered(map, 300f, 0, 2));
ThingWithComps conduit = Host.Spawn(map, Host.Conduit, 1);
Host.Spawn(map, Host.Conduit, 2);
Comp_ParaBattery paraBattery = Host.Spawn(map, Host.ParaBattery, 3).GetComp<Comp_ParaBattery>();
paraBattery.AddEnergy(500f);
Host.Spawn(map, Host.Conduit, 4);
ThingWithComps socketB = Host.Spawn(map, Host.Socket, 5);
ThingWithComps battery = Host.Spawn(map, Host.Battery, 5, 3);
battery.GetComp<CompPowerBattery>().SetStoredEnergyPct(0.5f);
Host.Grid(socketB, Host.SpawnPowered(map, -500f, 5, 2), battery);

void TickAndPrint(string stage)
{
    map.MapPostTick();
    Console.WriteLine(stage + ": socket A " + socketA.GetComp<CompPowerTrader>().PowerOutput + " W, socket B " + socketB.GetComp<CompPowerTrader>().PowerOutput + " W, network battery " + paraBattery.StoredEnergy.ToString("0.####") + " Wd");
    Console.WriteLine("  socket B: " + socketB.GetInspectString().Replace("\n", ", "));
}

TickAndPrint("Joined");
conduit.Destroy();
TickAndPrint("Conduit removed");
map.gameConditionManager.RegisterCondition(GameConditionDefOf.SolarFlare);
TickAndPrint("Solar flare");
