/*
 * Loads the parallel power grid's overlay graphics once at game startup, since
 * StaticConstructorOnStartup makes Verse run the static constructor then. The red and blue conduit
 * atlases are wrapped as linked graphics, so each cell draws joined to its neighbours. The socket
 * overlay is a single graphic.
 */
using UnityEngine;
using Verse;
using RimWorld;


namespace Parallel_PowerGrid
{
    [StaticConstructorOnStartup]
    public static class ParaOverlay
    {
        public static readonly Graphic LinkedRedOverlay;
        public static readonly Graphic LinkedBlueOverlay;

        public static readonly Graphic SocketBlueOverlay;

        static ParaOverlay()
        {
            LinkedRedOverlay = GraphicUtility.WrapLinked(GraphicDatabase.Get<Graphic_Single>("Things/ParallelPowerGrid/ParaConduitRedOverlay_Atlas", ShaderDatabase.MetaOverlay), LinkDrawerType.Basic);
            LinkedBlueOverlay = GraphicUtility.WrapLinked(GraphicDatabase.Get<Graphic_Single>("Things/ParallelPowerGrid/ParaConduitBlueOverlay_Atlas", ShaderDatabase.MetaOverlay), LinkDrawerType.Basic);
            SocketBlueOverlay = GraphicDatabase.Get<Graphic_Single>("Things/ParallelPowerGrid/ParaSocketOverlay", ShaderDatabase.MetaOverlay);
        }
    }
}
