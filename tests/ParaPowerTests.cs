/*
 * xUnit tests of the para net, each on a fresh map, since xUnit builds a new instance per test.
 * Helpers put sockets on row z = 0 and their grid's other things at z = 2 and 3, out of reach of
 * the para search, and tie them into a PowerNet by hand. One MapPostTick then runs the manager's
 * updates and a tick of every net before the asserts read outputs, battery contents and nets.
 */
using System.Collections.Generic;
using System.Linq;
using Parallel_PowerGrid;
using RimWorld;
using Verse;
using Xunit;

public class ParaPowerTests
{
    private readonly Map map = Host.NewMap();

    private ParaNetManager Manager => map.GetComponent<ParaNetMap>().paraNetManager;

    // A socket at (x, 0) on its own grid, with a thing of the given output and, where batteryPct is set, a battery that full.
    private CompPowerTrader SocketOnGrid(int x, float watts, float batteryPct = -1f)
    {
        ThingWithComps socket = Host.Spawn(map, Host.Socket, x);
        List<ThingWithComps> grid = new List<ThingWithComps> { socket, Host.SpawnPowered(map, watts, x, 2) };
        if (batteryPct >= 0f)
        {
            grid.Add(Host.Spawn(map, Host.Battery, x, 3));
            // grid[2] is the battery; 0.5 gives it 500 of its 1000 Wd.
            grid[2].GetComp<CompPowerBattery>().SetStoredEnergyPct(batteryPct);
        }
        Host.Grid(grid.ToArray());
        return socket.GetComp<CompPowerTrader>();
    }

    // Grids with sockets at (0, 0) and (2, 0), joined by a conduit at (1, 0), after a tick.
    private CompPowerTrader[] TwoGridsTicked(float wattsA, float wattsB, float batteryA = -1f, float batteryB = -1f)
    {
        CompPowerTrader[] sockets = { SocketOnGrid(0, wattsA, batteryA), SocketOnGrid(2, wattsB, batteryB) };
        Host.Spawn(map, Host.Conduit, 1);
        map.MapPostTick();
        return sockets;
    }

    private ParaNet NetOf(ThingWithComps thing) => thing.GetComp<Comp_ParaPower>().paranet;

    // A consumer of the given watts on the socket's grid that is off, waiting for power.
    private void AddWaitingConsumer(CompPowerTrader socket, float watts)
    {
        // (7, 7) touches nothing else on the 8 by 8 map; the consumer is added to the already
        // built grid by hand, and being off it counts in SocketNet's variation rather than its
        // total.
        CompPowerTrader consumer = Host.SpawnPowered(map, watts, 7, 7).GetComp<CompPowerTrader>();
        consumer.PowerOn = false;
        socket.transNet.powerComps.Add(consumer);
    }

    [Fact]
    public void SocketsAndConduitsSideBySideFormOneNet()
    {
        // Shares cell 0 with the socket and joins because the search from the conduit at 1 takes
        // every thing in cell 0.
        ThingWithComps under = Host.Spawn(map, Host.Conduit, 0);
        ThingWithComps[] line = { Host.Spawn(map, Host.Socket, 0), Host.Spawn(map, Host.Conduit, 1), Host.Spawn(map, Host.Conduit, 2), Host.Spawn(map, Host.Socket, 3) };
        Host.Grid(line[0]);
        Host.Grid(line[3]);
        map.MapPostTick();
        ParaNet net = Assert.Single(Manager.allNets);
        Assert.All(line, thing => Assert.Same(net, NetOf(thing)));
        Assert.Same(net, NetOf(under));
        Assert.Equal(2, net.Sockets.Count);
        Assert.True(net.hasPowerSource);
    }

    [Fact]
    public void RemovingTheMiddleConduitSplitsTheNet()
    {
        ThingWithComps[] line = Enumerable.Range(0, 5).Select(x => Host.Spawn(map, Host.Conduit, x)).ToArray();
        map.MapPostTick();
        // After this the next tick finds x 0 to 1 and x 3 to 4 with no path between them.
        line[2].Destroy();
        map.MapPostTick();
        Assert.Equal(2, Manager.allNets.Count);
        Assert.Same(NetOf(line[0]), NetOf(line[1]));
        Assert.Same(NetOf(line[3]), NetOf(line[4]));
        Assert.NotSame(NetOf(line[1]), NetOf(line[3]));
        Assert.Null(NetOf(line[2]));
    }

    [Fact]
    public void OnlyTheSameLayerOrLayerMinusOneJoins()
    {
        ThingDef Layered(int layer) => new ThingDef { comps = { new CompProperties_ParaPower { compClass = typeof(Comp_ParaTransmitter), layer = layer } } };
        ThingWithComps conduit = Host.Spawn(map, Host.Conduit, 0);
        ThingWithComps anyLayer = Host.Spawn(map, Layered(-1), 1);
        // At (0, 1) it touches the conduit but only corners the layer -1 thing at (1, 0), so its
        // layer alone keeps it apart.
        ThingWithComps otherLayer = Host.Spawn(map, Layered(1), 0, 1);
        map.MapPostTick();
        Assert.Same(NetOf(conduit), NetOf(anyLayer));
        Assert.NotSame(NetOf(conduit), NetOf(otherLayer));
        Assert.Equal(2, Manager.allNets.Count);
        anyLayer.Destroy();
        map.MapPostTick();
        Assert.Contains(NetOf(conduit), Manager.allNets);
        Assert.Equal(2, Manager.allNets.Count);
    }

    [Fact]
    public void TransmitsPowerNowChangedRebuildsTheNetInPlace()
    {
        ThingWithComps[] line = Enumerable.Range(0, 3).Select(x => Host.Spawn(map, Host.Conduit, x)).ToArray();
        map.MapPostTick();
        ParaNet old = NetOf(line[0]);
        // The next tick replaces the net with a new object, though its three conduits stay the
        // same.
        Manager.Notify_TransmitterTransmitsPowerNowChanged(line[1].GetComp<Comp_ParaPower>());
        map.MapPostTick();
        ParaNet net = Assert.Single(Manager.allNets);
        Assert.NotSame(old, net);
        Assert.All(line, thing => Assert.Same(net, NetOf(thing)));
    }

    [Fact]
    public void SurplusGoesToTheGridThatIsShort()
    {
        CompPowerTrader[] sockets = TwoGridsTicked(300f, -200f);
        Assert.Equal(-200f, sockets[0].PowerOutput);
        Assert.Equal(200f, sockets[1].PowerOutput);
        // A makes 300 W and B needs 200 W, so A's socket draws 200 and B's feeds 200; an off 50 W
        // consumer on A then cuts what A gives to 150 W.
        AddWaitingConsumer(sockets[0], -50f);
        map.MapPostTick();
        Assert.Equal(-150f, sockets[0].PowerOutput);
    }

    [Fact]
    public void WithNoGivingGridTheTakerGetsNothing()
    {
        Assert.Equal(0f, TwoGridsTicked(0f, -200f)[1].PowerOutput);
    }

    [Fact]
    public void SolarFlareSetsEverySocketToZero()
    {
        CompPowerTrader[] sockets = TwoGridsTicked(300f, -200f);
        map.gameConditionManager.RegisterCondition(GameConditionDefOf.SolarFlare);
        map.MapPostTick();
        Assert.All(sockets, socket => Assert.Equal(0f, socket.PowerOutput));
    }

    [Fact]
    public void SurplusChargesAGridBatteryBelow98Percent()
    {
        // B's empty battery is below 98 percent, so A's whole 300 W goes over: 200 for B's
        // consumer and 100 left over on B.
        CompPowerTrader[] sockets = TwoGridsTicked(300f, -200f, batteryB: 0f);
        Assert.Equal(-300f, sockets[0].PowerOutput);
        Assert.Equal(300f, sockets[1].PowerOutput);
    }

    [Fact]
    public void InADeficitAGridBatteryWithEnergyGivesItsShare()
    {
        // A makes only 100 W but has a half-full battery that can give, so its socket still draws
        // the 400 W B needs, and 450 once B has a waiting 50 W consumer.
        CompPowerTrader[] sockets = TwoGridsTicked(100f, -400f, batteryA: 0.5f);
        Assert.Equal(-400f, sockets[0].PowerOutput);
        Assert.Equal(400f, sockets[1].PowerOutput);
        AddWaitingConsumer(sockets[1], -50f);
        map.MapPostTick();
        Assert.Equal(450f, sockets[1].PowerOutput);
    }

    [Fact]
    public void SurplusChargesANetworkBatteryByItsShare()
    {
        Comp_ParaBattery battery = Host.Spawn(map, Host.ParaBattery, 1, 1).GetComp<Comp_ParaBattery>();
        CompPowerTrader[] sockets = TwoGridsTicked(300f, -200f);
        Assert.Equal(-300f, sockets[0].PowerOutput);
        Assert.Equal(200f, sockets[1].PowerOutput);
        // The battery at (1, 1) sits beside the conduit; one tick of the 100 W surplus is 100 /
        // 60000 Wd.
        Assert.Equal(100f * CompPower.WattsToWattDaysPerTick, battery.StoredEnergy, 6);
    }

    [Fact]
    public void NetworkBatteriesFillLevelByLevel()
    {
        SocketOnGrid(0, 36000000f);
        Comp_ParaBattery[] batteries = new[] { 900f, 800f, 500f }.Select((stored, i) =>
        {
            Comp_ParaBattery battery = Host.Spawn(map, Host.ParaBattery, i + 1).GetComp<Comp_ParaBattery>();
            battery.AddEnergy(stored);
            return battery;
        }).ToArray();
        map.MapPostTick();
        // One tick of 36,000,000 W is 600 Wd, which the asserts split as 100, 200 and 300 over
        // batteries at 900, 800 and 500.
        Assert.Equal(new[] { 1000f, 1000f, 800f }, batteries.Select(battery => (float)System.Math.Round(battery.StoredEnergy, 2)));
    }

    [Fact]
    public void InADeficitANetworkBatteryIsDrawnByItsShare()
    {
        CompPowerTrader taker = SocketOnGrid(0, -600000f, 0.5f);
        ThingWithComps thing = Host.Spawn(map, Host.ParaBattery, 1);
        thing.GetComp<Comp_ParaBattery>().AddEnergy(100f);
        map.MapPostTick();
        // The grid needs 600,000 W and has no generator; its socket gets half, 300,000 W, and a
        // tick of that is 5 Wd, taken from the network battery's 100. The overall 595 adds the
        // grid battery's 500.
        Assert.Equal(300000f, taker.PowerOutput);
        Assert.Equal(95f, thing.GetComp<Comp_ParaBattery>().StoredEnergy, 3);
        Assert.Equal(595f, NetOf(thing).GetOverallStoredEnergy(), 3);
        Assert.Equal(2000f, NetOf(thing).GetMaxEnergyStorage());
    }

    [Fact]
    public void OverlayShowsSocketsAndPoweredAndUnpoweredConduits()
    {
        ThingWithComps socket = Host.Spawn(map, Host.Socket, 0);
        Host.Grid(socket);
        ThingWithComps powered = Host.Spawn(map, Host.Conduit, 1);
        ThingWithComps unpowered = Host.Spawn(map, Host.Conduit, 5, 5);
        map.MapPostTick();
        // Printing happens in Regenerate, which does not check ShouldDrawPowerGrid; only DrawLayer
        // does.
        map.mapDrawer.MapMeshDrawerUpdate_First();
        SectionLayer layer = map.mapDrawer.section.layers.OfType<SectionLayer_ParaPowerGrid>().Single();
        Assert.Same(ParaOverlay.SocketBlueOverlay, layer.printed[socket]);
        Assert.Same(ParaOverlay.LinkedBlueOverlay, layer.printed[powered]);
        Assert.Same(ParaOverlay.LinkedRedOverlay, layer.printed[unpowered]);
    }

    [Fact]
    public void InspectStringShowsTheNetsFiguresAndNothingWithoutANet()
    {
        SocketOnGrid(0, 300f, 0.5f);
        ThingWithComps battery = Host.Spawn(map, Host.ParaBattery, 1);
        map.MapPostTick();
        // 500 Wd is the grid battery's half of 1000, the new network battery holding 0.
        Assert.Equal("Stored energy: 500 / 2000 Wd\nGain rate: 150 W", battery.GetInspectString());
        battery.Destroy();
        map.MapPostTick();
        // An empty string means the comp gave null, which it does only with no paranet.
        Assert.Equal("", battery.GetInspectString());
    }
}
