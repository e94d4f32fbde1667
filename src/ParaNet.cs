/*
 * Balances power across the vanilla power nets that a parallel net's sockets touch, and stores
 * surplus in or covers shortfall from its own parallel batteries. The constructor collects the
 * transmitters and the socket and battery comps on their things. The manager then sets
 * paranetManager, which ParaNetTick needs for the map. Each ParaNetTick rebuilds one SocketNet per
 * distinct vanilla net and sorts them into givers, takers and battery holders. It splits power by
 * proportional shares and ends by pushing each SocketNet's PowerOut through SetSockets. The
 * summing methods read the SocketNets left by the last tick.
 */
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;


namespace Parallel_PowerGrid
{
    public class ParaNet
    {
        /// <summary>
        /// Set by ParaNetManager.RegisterPowerNet. ParaNetTick reads the map through it, so a net
        /// must be registered before it ticks.
        /// </summary>
        public ParaNetManager paranetManager;
        /// <summary>
        /// True when any transmitter is a Comp_ParaSocket, computed once at the end of the
        /// constructor.
        /// </summary>
        public bool hasPowerSource;
        public string debugstring;
        /// <summary>
        /// Every part of this net; the constructor also points each part's paranet back at this
        /// net.
        /// </summary>
        public List<Comp_ParaPower> transmitters = new List<Comp_ParaPower>();
        /// <summary>
        /// Sockets found on the transmitters' things. Destroyed ones are skipped each tick but are
        /// not removed from this list.
        /// </summary>
        public List<Comp_ParaSocket> Sockets  = new List<Comp_ParaSocket>();
        /// <summary>
        /// Rebuilt from scratch at the start of every ParaNetTick, with one entry per distinct
        /// vanilla PowerNet.
        /// </summary>
        public List<SocketNet> SocketNets = new List<SocketNet>();
        /// <summary>
        /// Parallel batteries on this net. The next two lists are refilled from it each tick:
        /// charging below 98% stored, giving with any stored energy, so one battery can be in both.
        /// </summary>
        public List<Comp_ParaBattery> ParaBats = new List<Comp_ParaBattery>(); 
        public List<Comp_ParaBattery> ParaGivingBats = new List<Comp_ParaBattery>();
        public List<Comp_ParaBattery> ParaChargingBats = new List<Comp_ParaBattery>();


        public ParaNet(IEnumerable<Comp_ParaPower> newTransmitters)
        {
            foreach (Comp_ParaPower newTransmitter in newTransmitters)
            {
                transmitters.Add(newTransmitter);
                newTransmitter.paranet = this;
                // Adds the socket and battery comps found on the thing; a duplicate is logged, not
                // added twice.
                RegisterAllComponentsOf(newTransmitter.parent);
            }
            hasPowerSource = false;
            for (int i = 0; i < transmitters.Count; i++)
            {
                if (transmitters[i] is Comp_ParaSocket)
                {
                    hasPowerSource = true;
                    // The return only ends the scan, since setting the flag is the constructor's
                    // last step.
                    return;
                }
            }
        }
        public void ParaNetTick()
        {
            // A set, so sockets sharing one vanilla net yield a single SocketNet.
            HashSet<PowerNet> newSockets = new HashSet<PowerNet>();
            foreach (var item in Sockets)
            {
                if (!item.parent.DestroyedOrNull())
                {
                    newSockets.Add(item.MainComp.transNet);
                }


            }
            List<SocketNet> givingSockets = new List<SocketNet>();
            List<SocketNet> takingSockets = new List<SocketNet>();
            List<SocketNet> storingSockets = new List<SocketNet>();

            SocketNets.Clear();
            foreach (var item in newSockets)
            {
                SocketNets.Add(new SocketNet(item,this));
            }
            // During a solar flare every socket is set to zero and no battery is charged or drawn
            // this tick.
            if (paranetManager.map.gameConditionManager.ConditionIsActive(GameConditionDefOf.SolarFlare))
            {
                foreach (var item in SocketNets)
                {
                    item.SetSockets(0f);
                }
                return;
            }
            float awaitingGivingPower = 0f;
            float awaitingTakingPower = 0f;
            int ChargingBatteries = 0;
            int GivingBatteries = 0;
            ParaChargingBats.Clear();
            ParaGivingBats.Clear();
            // A SocketNet whose TotalPowerOut is exactly zero is neither giver nor taker, but it
            // still counts as storing when its vanilla net has batteries.
            foreach (SocketNet item in SocketNets)
            {
                if (item.TotalPowerOut < 0f)
                {
                    takingSockets.Add(item);
                    awaitingTakingPower += item.TotalPowerOut;
                }
                else if (item.TotalPowerOut > 0f)
                {
                    givingSockets.Add(item);
                    awaitingGivingPower += item.TotalPowerOut;
                }
                if (item.MainNet.batteryComps.Count() > 0)
                {
                    storingSockets.Add(item);
                    ChargingBatteries += item.ChargingBatteries;
                    GivingBatteries += item.GivingBats.Count();
                }




            }
            foreach(Comp_ParaBattery comp in ParaBats)
            {
                // Parallel batteries add to the same charging total as socket-net batteries, so
                // charge is shared per battery, not per net.
                if(comp.StoredEnergyPct < 0.98)
                {
                    ParaChargingBats.Add(comp);
                    ChargingBatteries++;
                }
                if(comp.StoredEnergy > 0.0000001f)
                {
                    ParaGivingBats.Add(comp);
                }
            }
            GivingBatteries += ParaGivingBats.Count();
            // Surplus branch: the givers cover all takers. Example: givers of 300 and 100 W
            // against one taker of -200 W give 400 > 200.
            if (awaitingGivingPower > -awaitingTakingPower)
            {
                foreach (var item in takingSockets)
                {
                    // Each taker is set to cancel its own deficit, plus the size of a negative
                    // variation.
                    item.PowerOut = -item.TotalPowerOut;
                    if (item.variation < 0f)
                    {
                        item.PowerOut -= item.variation;
                    }
                }

                {
                    float givingpower = 0f;
                    if (ChargingBatteries > 0)
                    {
                        foreach (SocketNet item in givingSockets)
                        {
                            // This giver's share of the takers' need, which is negative: 300 / 400
                            // × -200 = -150 for the 300 W giver.
                            var dispower = (item.TotalPowerOut / awaitingGivingPower) * awaitingTakingPower;

                            if (item.variation < 0f)
                            {
                                if (item.TotalPowerOut > -item.variation)
                                {
                                    item.PowerOut -= item.variation;
                                }
                            }
                            // The giver's whole output is taken in. What it has left after its
                            // share to the takers, 300 - 150 = 150, joins the charging pool. The
                            // two givers together pool 200, the full surplus.
                            item.PowerOut -= item.TotalPowerOut;
                            givingpower += item.TotalPowerOut + dispower;
                        }
                        foreach (SocketNet item2 in storingSockets)
                        {

                            if (item2.ChargingBatteries > 0)
                            {
                                // Each storing net gets the pool scaled by its charging battery
                                // count over all charging batteries, parallel ones included.
                                item2.PowerOut += (item2.ChargingBatteries / (float)ChargingBatteries) * givingpower;
                            }

                        }
                        if (ParaChargingBats.Count > 0)
                        {
                            // The parallel batteries' share is converted from watts to watt-days
                            // per tick before it is stored.
                            float para = (ParaChargingBats.Count() / (float)ChargingBatteries) * givingpower;
                            para *= CompPower.WattsToWattDaysPerTick;
                            DistributeEnergyAmongParaBatteries(para);
                        }

                    }
                    else
                    {
                        // With nothing to charge, each giver exports only its proportional share
                        // of what the takers need, less what its own waiting consumers draw.
                        foreach (SocketNet item in givingSockets)
                        {
                            var dispower = (item.TotalPowerOut / awaitingGivingPower) * awaitingTakingPower;

                            if (item.variation < 0f)
                            {
                                if (item.TotalPowerOut > -item.variation)
                                {
                                    item.PowerOut -= item.variation;
                                }
                            }
                            item.PowerOut += dispower;
                        }


                    }

                }
            }
            else if (awaitingGivingPower < -awaitingTakingPower)
            {
                // Deficit branch: the takers need more than the givers supply, so every giver's
                // output is fully absorbed. When giving exactly equals taking, neither branch runs
                // and each PowerOut reaches SetSockets unchanged.
                foreach (var item in givingSockets)
                {
                    if (item.variation < 0f)
                    {
                        item.PowerOut -= item.variation;
                    }
                    item.PowerOut -= item.TotalPowerOut;
                }

                if (GivingBatteries > 0)
                {
                    // Negative, the shortfall the batteries must cover: givers of 200 W against
                    // takers of -300 W give -100.
                    float Overall_Giving_Power = awaitingGivingPower + awaitingTakingPower;
                    foreach (var item in takingSockets)
                    {
                        if (item.variation < 0f)
                        {
                            item.PowerOut -= item.variation;
                        }
                        // Takers are set to cancel their full demand, since batteries make up the
                        // difference.
                        item.PowerOut -= item.TotalPowerOut;
                    }
                    foreach (SocketNet item2 in storingSockets)
                    {
                        if (item2.GivingBats.Count > 0)
                        {
                            // Each storing net with giving batteries bears part of the shortfall,
                            // in proportion to its giving battery count.
                            float givingpower = (item2.GivingBats.Count / (float)GivingBatteries) * Overall_Giving_Power;
                            item2.PowerOut += givingpower;
                        }

                    }
                    if (ParaGivingBats.Count > 0)
                    {
                        // Negative here, so ChangeStoredParaEnergy draws it from the parallel
                        // batteries.
                        float para = (ParaGivingBats.Count() / (float)GivingBatteries) * Overall_Giving_Power;
                        para *= CompPower.WattsToWattDaysPerTick;
                        ChangeStoredParaEnergy(para);
                    }

                }
                else
                {
                    foreach (var item in takingSockets)
                    {
                        if (givingSockets.Count != 0)
                        {
                            // Without batteries, the takers split the available supply by their
                            // demand. Takers of -300 and -100 W with 200 W supplied get 150 and
                            // 50.
                            item.PowerOut = ((-item.TotalPowerOut / -awaitingTakingPower) * awaitingGivingPower);
                        }

                        else
                        {
                            // With no givers at all, the takers get nothing.
                            item.PowerOut = 0f;
                        }

                    }
                }


            }
            // SocketNets left untouched by every branch still go through SetSockets with their
            // current PowerOut.
            foreach (var item in SocketNets)
            {
                item.SetSockets(item.PowerOut);
            }
        }
        /// <summary>
        /// Only a negative amount is acted on. It is drawn in equal shares across ParaGivingBats,
        /// each draw capped by that battery's StoredEnergy. The share is fixed at the first split,
        /// so batteries that still hold charge give again on later passes. After eleven passes any
        /// remainder is logged as a warning. The caller ensures ParaGivingBats is not empty, which
        /// the division needs.
        /// </summary>
        private void ChangeStoredParaEnergy(float extra)
        {
            if (extra < 0f)
            {
                float remaining = -extra;
                float share = remaining / ParaGivingBats.Count();
                int passes = 0;
                while (remaining > 1E-07f)
                {
                    for (int i = 0; i < ParaGivingBats.Count; i++)
                    {
                        float drawn = Mathf.Min(share, ParaGivingBats[i].StoredEnergy);
                        ParaGivingBats[i].DrawPower(drawn);
                        remaining -= drawn;
                        if (remaining < 1E-07f)
                        {
                            return;
                        }
                    }
                    passes++;
                    if (passes > 10)
                    {
                        break;
                    }
                }
                if (remaining > 1E-07f)
                {
                    Log.Warning("Drew energy from a ParaNet that didn't have it.");
                    return;
                }
            }
        }
        /// <summary>
        /// Fills batteries level by level. Each round gives every remaining battery the smallest
        /// free capacity. Batteries that are then full drop out. With free space of 10, 20 and 50
        /// and 60 to store, the first round gives 10 each and leaves 30. The second gives the two
        /// left 10 each and leaves 10, less than the next level needs, so the last battery takes it.
        /// </summary>
        private void DistributeEnergyAmongParaBatteries(float energy)
        {
            if (energy <= 0f || !ParaChargingBats.Any())
            {
                return;
            }
            // batteriesShuffled is a static buffer shared by every ParaNet, so it is cleared
            // before and after each use.
            batteriesShuffled.Clear();
            batteriesShuffled.AddRange(ParaChargingBats);
            batteriesShuffled.Shuffle();
            int iterations = 0;
            while (batteriesShuffled.Any())
            {
                iterations++;
                // A hard cap on rounds, so a battery that never reports itself full cannot hang
                // the tick.
                if (iterations > 10000)
                {
                    Log.Error("Too many iterations.");
                    break;
                }
                float level = float.MaxValue;
                for (int i = 0; i < batteriesShuffled.Count; i++)
                {
                    level = Mathf.Min(level, batteriesShuffled[i].AmountCanAccept);
                }
                // There is enough energy to raise every remaining battery by the lowest free
                // capacity.
                if (energy >= level * batteriesShuffled.Count)
                {
                    // Walking backwards keeps the indices valid while full batteries are removed.
                    for (int j = batteriesShuffled.Count - 1; j >= 0; j--)
                    {
                        float amountCanAccept = batteriesShuffled[j].AmountCanAccept;
                        // Read before AddEnergy, so a battery whose free space equals this round's
                        // level is dropped once filled.
                        bool fullAfterRound = amountCanAccept <= 0f || amountCanAccept == level;
                        if (level > 0f)
                        {
                            batteriesShuffled[j].AddEnergy(level);
                            energy -= level;
                        }
                        if (fullAfterRound)
                        {
                            batteriesShuffled.RemoveAt(j);
                        }
                    }
                    // Below this small remainder the loop stops and the rest is not stored.
                    if (energy < 0.0005f)
                    {
                        break;
                    }
                }
                else
                {
                    // Not enough for a full level, so the rest is split evenly. No battery
                    // overflows, since each share is below the smallest free capacity.
                    float share = energy / batteriesShuffled.Count;
                    for (int k = 0; k < batteriesShuffled.Count; k++)
                    {
                        batteriesShuffled[k].AddEnergy(share);
                    }
                    energy = 0f;
                    break;
                }
            }
            batteriesShuffled.Clear();
        }
        /// <summary>
        /// Counts the batteries on every socket's vanilla net plus the parallel batteries.
        /// </summary>
        private int BatteryCount()
        {
            int Total = 0;

            for (int i = 0; i < SocketNets.Count(); i++)
            {
                Total += SocketNets[i].MainNet.batteryComps.Count();
            }
            return Total + ParaBats.Count();
        }

        /// <summary>
        /// Sums only the socket nets' gain rates; parallel batteries add nothing here.
        /// </summary>
        public float GetOverallGainRate()
        {
            float Gain = 0;
            foreach (var item in SocketNets)
            {
                Gain += item.GainRate;
            }
            return Gain;
        }
        /// <summary>
        /// Covers vanilla-net and parallel batteries, over the SocketNets built by the last tick.
        /// </summary>
        public float GetOverallStoredEnergy()
        {
            float Stored = 0;
            foreach (var item in SocketNets)
            {
                Stored += item.StoredEnergy;
            }
            foreach (var item in ParaBats)
            {
                Stored += item.StoredEnergy;
            }
            return Stored;
        }
        /// <summary>
        /// Adds the rated maximum of the parallel batteries and of each battery on the socket nets'
        /// vanilla nets.
        /// </summary>
        public float GetMaxEnergyStorage()
        {
            float Max = 0;
            foreach (var item in ParaBats)
            {
                Max += item.Props.storedEnergyMax;
            }
            foreach (SocketNet socket in SocketNets)
            {
                foreach (var item in socket.MainNet.batteryComps)
                {
                    Max += item.Props.storedEnergyMax;
                }
            }

            return Max;
        }

        /// <summary>
        /// Looks for one socket comp and one battery comp on the thing.
        /// </summary>
        private void RegisterAllComponentsOf(ThingWithComps parentThing)
        {
            Comp_ParaSocket paraSocket = parentThing.GetComp<Comp_ParaSocket>();

            if (paraSocket != null)
            {
                if (Sockets.Contains(paraSocket))
                {
                    Log.Error("PowerNet adding powerComp " + paraSocket + " which it already has.");
                }
                else
                {
                    Sockets.Add(paraSocket);
                }
            }
            Comp_ParaBattery paraBattery = parentThing.GetComp<Comp_ParaBattery>();
            if (paraBattery != null)
            {
                if (ParaBats.Contains(paraBattery))
                {
                    Log.Error("PowerNet adding batteryComp " + paraBattery + " which it already has.");
                    return;
                }
                ParaBats.Add(paraBattery);

            }
        }

        private static List<Comp_ParaBattery> batteriesShuffled = new List<Comp_ParaBattery>();
    }
}
