// A plain stand-in for the game's RimWorld namespace: not the game, only what the mod and its start call.
// Grids are made by the start; they do not tick, so their batteries keep what the start gives them.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public class GameConditionDef
    {
    }

    public static class GameConditionDefOf
    {
        public static GameConditionDef SolarFlare = new GameConditionDef();
    }

    public class GameConditionManager
    {
        private readonly List<GameConditionDef> activeConditions = new List<GameConditionDef>();

        /// <summary>
        /// This stub stores the def itself and keeps it active for good; the game's
        /// RegisterCondition takes a GameCondition instance made from a def.
        /// </summary>
        public void RegisterCondition(GameConditionDef def)
        {
            activeConditions.Add(def);
        }

        public bool ConditionIsActive(GameConditionDef def)
        {
            return activeConditions.Contains(def);
        }
    }

    public class PowerNet
    {
        public List<CompPowerTrader> powerComps = new List<CompPowerTrader>();
        public List<CompPowerBattery> batteryComps = new List<CompPowerBattery>();

        public PowerNet(IEnumerable<CompPower> transmitters)
        {
            foreach (CompPower comp in transmitters)
            {
                comp.transNet = this;
                if (comp is CompPowerTrader trader)
                {
                    powerComps.Add(trader);
                }
                if (comp is CompPowerBattery battery)
                {
                    batteryComps.Add(battery);
                }
            }
        }

        public float CurrentEnergyGainRate()
        {
            // The game returns a fixed high rate while its unlimited power debug setting is on;
            // this stub has no such case.
            return powerComps.Where(comp => comp.PowerOn).Sum(comp => comp.PowerOutput) * CompPower.WattsToWattDaysPerTick;
        }

        public float CurrentStoredEnergy()
        {
            return batteryComps.Sum(comp => comp.StoredEnergy);
        }
    }

    public class CompProperties_Power : CompProperties
    {
    }

    public class CompProperties_Battery : CompProperties
    {
        public float storedEnergyMax = 1000f;
    }

    public class CompPower : ThingComp
    {
        public const float WattsToWattDaysPerTick = 1f / 60000f;
        public PowerNet transNet;
    }

    public class CompPowerTrader : CompPower
    {
        public float PowerOutput { get; set; }
        public bool PowerOn { get; set; } = true;
    }

    public class CompPowerBattery : CompPower
    {
        public float StoredEnergy { get; private set; }
        public float StoredEnergyPct => StoredEnergy / Props.storedEnergyMax;
        public CompProperties_Battery Props => (CompProperties_Battery)props;

        public void SetStoredEnergyPct(float pct)
        {
            StoredEnergy = pct * Props.storedEnergyMax;
        }
    }
}
