using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Parallel_PowerGrid
{
    /// <summary>
    /// The net at each cell, for each of the layers 0 to 3. A net made on layer -1, or holding a
    /// transmitter of layer -1, stands at that transmitter's cell on all four.
    /// </summary>
    public class ParaNetGrid
    {
        private readonly Dictionary<IntVec3, ParaNet>[] netGrid = Enumerable.Range(0, 4).Select(i => new Dictionary<IntVec3, ParaNet>()).ToArray();

        public ParaNet TransmittedPowerNetAt(IntVec3 cell, int layer)
        {
            netGrid[layer].TryGetValue(cell, out ParaNet net);
            return net;
        }

        public void Notify_ParaNetCreated(ParaNet newNet, int layer)
        {
            foreach (Comp_ParaPower transmitter in newNet.transmitters)
            {
                for (int i = 0; i < netGrid.Length; i++)
                {
                    if (i == layer || layer == -1 || transmitter.Layer == -1)
                    {
                        netGrid[i][transmitter.parent.Position] = newNet;
                    }
                }
            }
        }

        public void Notify_ParaNetDeleted(ParaNet oldNet)
        {
            foreach (Dictionary<IntVec3, ParaNet> grid in netGrid)
            {
                foreach (IntVec3 cell in grid.Where(entry => entry.Value == oldNet).Select(entry => entry.Key).ToList())
                {
                    grid.Remove(cell);
                }
            }
        }
    }
}
