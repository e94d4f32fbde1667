using RimWorld;
using Verse;

namespace Parallel_PowerGrid
{
    public class CompProperties_ParaPower : CompProperties
    {
        public int layer;
    }

    /// <summary>
    /// A thing's link to the para net. Its layer comes from the def's comp entry; -1 joins a net
    /// on any layer.
    /// </summary>
    public class Comp_ParaPower : ThingComp
    {
        public ParaNet paranet;

        public int Layer
        {
            get { return (props as CompProperties_ParaPower)?.layer ?? 0; }
        }

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            parent.Map.GetComponent<ParaNetMap>().paraNetManager.Notify_TransmitterSpawned(this);
        }

        public override void PostDeSpawn(Map map)
        {
            base.PostDeSpawn(map);
            map.GetComponent<ParaNetMap>().paraNetManager.Notify_TransmitterDespawned(this);
        }

        public virtual void SetUpPowerVars()
        {
        }

        public virtual void ResetPowerVars()
        {
            paranet = null;
        }

        public override string CompInspectStringExtra()
        {
            if (paranet == null)
            {
                return null;
            }
            return "Stored energy: " + paranet.GetOverallStoredEnergy().ToString("0.##") + " / " + paranet.GetMaxEnergyStorage().ToString("0.##") + " Wd\nGain rate: " + paranet.GetOverallGainRate().ToString("0.##") + " W";
        }
    }

    public class Comp_ParaTransmitter : Comp_ParaPower
    {
    }

    /// <summary>
    /// Links the para net to the ordinary grid of its thing: the net sets MainComp's output, so a
    /// positive value feeds that grid and a negative one draws from it.
    /// </summary>
    public class Comp_ParaSocket : Comp_ParaPower
    {
        public CompPowerTrader MainComp
        {
            get { return parent.GetComp<CompPowerTrader>(); }
        }

        public override void SetUpPowerVars()
        {
            base.SetUpPowerVars();
            MainComp.PowerOutput = 0f;
        }

        public override void ResetPowerVars()
        {
            base.ResetPowerVars();
            MainComp.PowerOutput = 0f;
        }
    }
}
