/*
 * Reads one ordinary grid for a para net; GainRate and StoredEnergy read the grid live, and
 * SetSockets writes the chosen output back through its sockets.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Parallel_PowerGrid
{
    /// <summary>
    /// One ordinary grid as a para net sees it in a tick. Its totals leave out the net's own
    /// sockets on that grid, which PowerOut then drives.
    /// </summary>
    public class SocketNet
    {
        public PowerNet MainNet;
        public List<Comp_ParaSocket> Sockets;
        public float TotalPowerOut;
        public float variation;
        public float PowerOut;
        public int ChargingBatteries;
        public List<CompPowerBattery> GivingBats;

        public SocketNet(PowerNet mainNet, ParaNet paraNet)
        {
            MainNet = mainNet;
            Sockets = paraNet.Sockets.Where(socket => !socket.parent.DestroyedOrNull() && socket.MainComp.transNet == mainNet).ToList();
            foreach (CompPowerTrader comp in mainNet.powerComps)
            {
                if (Sockets.Any(socket => socket.MainComp == comp))
                {
                    continue;
                }
                if (comp.PowerOn)
                {
                    TotalPowerOut += comp.PowerOutput;
                }
                else
                {
                    // An off comp's output goes to variation instead, so a switched-off 50 W
                    // consumer adds -50 there while an on 300 W generator adds 300 to
                    // TotalPowerOut.
                    variation += comp.PowerOutput;
                }
            }
            ChargingBatteries = mainNet.batteryComps.Count(battery => battery.StoredEnergyPct < 0.98);
            GivingBats = mainNet.batteryComps.Where(battery => battery.StoredEnergy > 0.0000001f).ToList();
        }

        public float GainRate
        {
            // The gain rate comes in Wd per tick, and dividing by the factor gives watts again;
            // unlike TotalPowerOut it counts the sockets' own output, since they are traders on
            // MainNet.
            get { return MainNet.CurrentEnergyGainRate() / CompPower.WattsToWattDaysPerTick; }
        }

        public float StoredEnergy
        {
            get { return MainNet.CurrentStoredEnergy(); }
        }

        public void SetSockets(float power)
        {
            foreach (Comp_ParaSocket socket in Sockets)
            {
                // Equal parts: 300 W over two sockets sets 150 W on each; with no sockets nothing
                // is set.
                socket.MainComp.PowerOutput = power / Sockets.Count;
            }
        }
    }
}
