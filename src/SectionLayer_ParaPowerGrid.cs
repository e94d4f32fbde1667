using Verse;

namespace Parallel_PowerGrid
{
    /// <summary>
    /// The para net drawn with the game's power grid overlay: sockets, and conduits blue on a net
    /// with a socket, red on one without.
    /// </summary>
    public class SectionLayer_ParaPowerGrid : SectionLayer_Things
    {
        public SectionLayer_ParaPowerGrid(Section section) : base(section)
        {
            relevantChangeTypes = MapMeshFlag.PowerGrid;
        }

        public override void DrawLayer()
        {
            if (OverlayDrawHandler.ShouldDrawPowerGrid)
            {
                base.DrawLayer();
            }
        }

        protected override void TakePrintFrom(Thing t)
        {
            Comp_ParaPower comp = t.TryGetComp<Comp_ParaPower>();
            if (comp is Comp_ParaSocket)
            {
                ParaOverlay.SocketBlueOverlay.Print(this, t, 0f);
            }
            else if (comp != null)
            {
                Graphic graphic = comp.paranet != null && comp.paranet.hasPowerSource ? ParaOverlay.LinkedBlueOverlay : ParaOverlay.LinkedRedOverlay;
                graphic.Print(this, t, 0f);
            }
        }
    }
}
