/*
 * Finds a para net by breadth-first search outward from one comp and wraps every comp found in a
 * new ParaNet.
 */
using System.Collections.Generic;
using Verse;

namespace Parallel_PowerGrid
{
    public static class ParaMaker
    {
        /// <summary>
        /// The net is every spawned para comp reachable from the root over cardinal neighbours
        /// whose layer is the root's, or where either layer is -1.
        /// </summary>
        public static ParaNet CreateNetAt(Comp_ParaPower root)
        {
            // The set both marks comps already met and becomes the net; the root goes in without a
            // layer or spawn check.
            HashSet<Comp_ParaPower> found = new HashSet<Comp_ParaPower> { root };
            Queue<Comp_ParaPower> open = new Queue<Comp_ParaPower>(found);
            while (open.Count > 0)
            {
                ThingWithComps current = open.Dequeue().parent;
                foreach (IntVec3 cell in GenAdj.CellsAdjacentCardinal(current))
                {
                    if (!cell.InBounds(current.Map))
                    {
                        continue;
                    }
                    foreach (Thing thing in current.Map.thingGrid.ThingsListAt(cell))
                    {
                        Comp_ParaPower next = thing.TryGetComp<Comp_ParaPower>();
                        // Layers are compared with the root's, not the current comp's: from a
                        // layer 0 root a -1 comp joins, but a layer 1 comp beside that -1 comp
                        // does not. Add fails on a comp already found, so each is queued once.
                        if (next != null && next.parent.Spawned && (next.Layer == root.Layer || next.Layer == -1 || root.Layer == -1) && found.Add(next))
                        {
                            open.Enqueue(next);
                        }
                    }
                }
            }
            return new ParaNet(found);
        }
    }
}
