using RimWorld;
using UnityEngine;
using Verse;

namespace Parallel_PowerGrid
{
    /// <summary>
    /// A network battery, in watt-days. Its thing also carries a para transmitter comp, which puts
    /// it into a net.
    /// </summary>
    public class Comp_ParaBattery : ThingComp
    {
        private float storedEnergy;

        public CompProperties_Battery Props
        {
            get { return (CompProperties_Battery)props; }
        }

        public float StoredEnergy
        {
            get { return storedEnergy; }
        }

        public float StoredEnergyPct
        {
            get { return storedEnergy / Props.storedEnergyMax; }
        }

        public float AmountCanAccept
        {
            get { return Props.storedEnergyMax - storedEnergy; }
        }

        public void AddEnergy(float amount)
        {
            storedEnergy = Mathf.Min(storedEnergy + amount, Props.storedEnergyMax);
        }

        public void DrawPower(float amount)
        {
            storedEnergy -= Mathf.Min(amount, storedEnergy);
        }
    }
}
