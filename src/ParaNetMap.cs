using Verse;

namespace Parallel_PowerGrid
{
    /// <summary>
    /// The game makes one for each map. Each tick the queued changes are applied first, then every
    /// net ticks.
    /// </summary>
    public class ParaNetMap : MapComponent
    {
        public ParaNetGrid paraNetGrid = new ParaNetGrid();
        public ParaNetManager paraNetManager;

        public ParaNetMap(Map map) : base(map)
        {
            paraNetManager = new ParaNetManager(this);
        }

        public override void MapComponentTick()
        {
            paraNetManager.UpdatePowerNetsAndConnections_First();
            foreach (ParaNet net in paraNetManager.allNets)
            {
                net.ParaNetTick();
            }
        }
    }
}
