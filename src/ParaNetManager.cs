/*
 * Keeps the parallel nets of one map and rebuilds them when parts spawn, despawn or change state.
 * Notifications do not touch nets directly: they queue DelayedActions and mark the cell's meshes
 * dirty. UpdatePowerNetsAndConnections_First later applies the queue in two passes, first
 * destroying affected nets and then creating fresh ones around each changed cell. Nets are tracked
 * per layer 0 to 3, and layer -1 stands for every layer at once. ParaNetMap supplies the map and
 * the grid that records which net covers each cell and layer.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace Parallel_PowerGrid
{
    public struct ParaCells
    {
        public int Layer;
        public IntVec3 Cell;
        public ParaCells(int layer, IntVec3 cell)
        {
            Layer = layer;
            Cell = cell;
        }
    }
    public class ParaNetManager
    {
        public Map map { get { return ParaMapManager.map; } }
        /// <summary>
        /// A snapshot of a part taken when it is queued. Position, rotation and layer are copied,
        /// so the action still knows where the part was after it moves or despawns.
        /// </summary>
        private struct DelayedAction
        {
            public DelayedActionType type;

            public Comp_ParaPower ParaPower;

            public IntVec3 position;

            public Rot4 rotation;

            public int Layer;



            public DelayedAction(DelayedActionType type, Comp_ParaPower paracomp)
            {
                this.type = type;
                ParaPower = paracomp;
                position = ParaPower.parent.Position;
                rotation = ParaPower.parent.Rotation;
                Layer = ParaPower.Layer;
            }
        }
        private enum DelayedActionType
        {
            transmitterReg,
            transmitterDeReg,
            portReg,
            portDeReg
        }

        private ParaNetMap ParaMapManager;

        private List<DelayedAction> delayedActions = new List<DelayedAction>();

        public List<ParaNet> allNets = new List<ParaNet>();

        public ParaNetManager(ParaNetMap MapManager)
        {
            ParaMapManager = MapManager;
        }
        /// <summary>
        /// Unspawned parts are ignored. The deregistration is queued before the registration, so
        /// the old net is torn down before the part rejoins.
        /// </summary>
        public void Notify_TransmitterTransmitsPowerNowChanged(Comp_ParaPower transmitter)
        {
            if (!transmitter.parent.Spawned)
            {
                return;
            }
            delayedActions.Add(new DelayedAction(DelayedActionType.transmitterDeReg, transmitter));
            delayedActions.Add(new DelayedAction(DelayedActionType.transmitterReg, transmitter));
            NotifyDrawersForWireUpdate(transmitter.parent.Position);
        }
        public void Notify_TransmitterSpawned(Comp_ParaPower newTransmitter)
        {
            delayedActions.Add(new DelayedAction(DelayedActionType.transmitterReg, newTransmitter));
            NotifyDrawersForWireUpdate(newTransmitter.parent.Position);
        }
        public void Notify_TransmitterDespawned(Comp_ParaPower oldTransmitter)
        {
            delayedActions.Add(new DelayedAction(DelayedActionType.transmitterDeReg, oldTransmitter));
            NotifyDrawersForWireUpdate(oldTransmitter.parent.Position);
        }
        /// <summary>
        /// Marks both the thing mesh and the power grid overlay mesh at the cell for redraw.
        /// </summary>
        public void NotifyDrawersForWireUpdate(IntVec3 root)
        {
            map.mapDrawer.MapMeshDirty(root, MapMeshFlag.Things);
            map.mapDrawer.MapMeshDirty(root, MapMeshFlag.PowerGrid);
        }
        /// <summary>
        /// Layer -1 destroys the net on each of layers 0 to 3 at the cell; any other layer destroys
        /// only that one.
        /// </summary>
        private void TryDestroyNetAt(IntVec3 cell, int Layer)
        {
            if (!cell.InBounds(map))
            {
                return;
            }
            if (Layer == -1)
            {
                ParaNet paraNet = ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,0);
                if (paraNet != null)
                {
                    DeletePowerNet(paraNet);
                }
                ParaNet paraNet2 = ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,1);
                if (paraNet2 != null)
                {
                    DeletePowerNet(paraNet2);
                }
                ParaNet paraNet3 = ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,2);
                if (paraNet3 != null)
                {
                    DeletePowerNet(paraNet3);
                }
                ParaNet paraNet4 = ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,3);
                if (paraNet4 != null)
                {
                    DeletePowerNet(paraNet4);
                }
            }
            else
            {
                ParaNet paraNet = ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,Layer);
                if (paraNet != null)
                {
                    DeletePowerNet(paraNet);
                }
            }
        }
        /// <summary>
        /// Removes the net from allNets and notifies the grid of the deletion.
        /// </summary>
        public void DeletePowerNet(ParaNet oldNet)
        {
            allNets.Remove(oldNet);
            ParaMapManager.paraNetGrid.Notify_ParaNetDeleted(oldNet);
        }
        public void UpdatePowerNetsAndConnections_First()
        {
            // Only actions queued before this call are handled. Any added while it runs stay for
            // the next call, since RemoveRange drops just the first count.
            int count = delayedActions.Count;
            for (int i = 0; i < count; i++)
            {
                DelayedAction delayedAction = delayedActions[i];
                switch (delayedAction.type)
                {
                    case DelayedActionType.transmitterReg:
                        // A registration whose part has moved since it was queued is skipped in
                        // both passes.
                        if (delayedAction.position == delayedAction.ParaPower.parent.Position)
                        {
                            ThingWithComps parent = delayedAction.ParaPower.parent;
                            delayedAction.ParaPower.SetUpPowerVars();
                            foreach (IntVec3 cell in GenAdj.CellsAdjacentCardinal(parent))
                            {
                                // Nets beside a new part are destroyed so the second pass can
                                // rebuild them joined through it.
                                TryDestroyNetAt(cell, delayedAction.Layer);
                            }
                        }
                        break;
                    case DelayedActionType.transmitterDeReg:
                        // A removed part's own net is destroyed and its power variables reset.
                        TryDestroyNetAt(delayedAction.position, delayedAction.Layer);
                        delayedAction.ParaPower.ResetPowerVars();
                        break;
                }
            }
            // Creation waits until every destroy in the batch is done, so new nets are built from
            // the final layout. Both the part's cell and its cardinal neighbours are tried, since
            // a removal can split a net into several.
            for (int j = 0; j < count; j++)
            {
                DelayedAction delayedAction = delayedActions[j];
                if((delayedAction.type == DelayedActionType.transmitterReg && delayedAction.position == delayedAction.ParaPower.parent.Position) || delayedAction.type == DelayedActionType.transmitterDeReg)
                {
                    TryCreateNetAt(delayedAction.position, delayedAction.Layer);
                    foreach (IntVec3 cell in GenAdj.CellsAdjacentCardinal(delayedAction.position, delayedAction.rotation, delayedAction.ParaPower.parent.def.size))
                    {
                        TryCreateNetAt(cell, delayedAction.Layer);
                    }
                }
            }
            delayedActions.RemoveRange(0, count);
        }
        private void TryCreateNetAt(IntVec3 cell, int Layer)
        {
            if (!cell.InBounds(map))
            {
                return;
            }
            // For layer -1 the free check reads only the layer 1 grid; a concrete layer checks its
            // own grid.
            if ((Layer == -1 && ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,1) == null) || (Layer != -1 && ParaMapManager.paraNetGrid.TransmittedPowerNetAt(cell,Layer) == null))
            {
                List<Thing> list = map.thingGrid.ThingsListAt(cell);
                for (int i = 0; i < list.Count; i++)
                {
                    Comp_ParaPower paraThingPower = list[i].TryGetComp<Comp_ParaPower>();
                    if (paraThingPower != null)
                    {
                        // Things on layer -1 join a net on any layer.
                        // A part already in a live net, such as one beside it on this cell, gets no second net.
                        if ((paraThingPower.Layer == Layer || paraThingPower.Layer == -1) && !allNets.Contains(paraThingPower.paranet))
                        {
                            if (paraThingPower is Comp_ParaTransmitter transmitter)
                            {
                                ParaNet newNet = ParaMaker.CreateNetAt(transmitter);
                                RegisterPowerNet(newNet,Layer);
                            }
                            else
                            {
                                ParaNet newNet = ParaMaker.CreateNetAt(paraThingPower);
                                RegisterPowerNet(newNet, Layer);
                            }
                            
                            
                        }
                    }
                }
            }
            // Layer -1 also rebuilds the nets of every layer from 0 to 3 that stand on this cell.
            if (Layer == -1)
            {
                for (int i = 0; i < 4; i++)
                {
                    TryCreateNetAt(cell, i);
                }
            }
        }
        /// <summary>
        /// paranetManager must be set here, since ParaNetTick reads the map through it.
        /// </summary>
        public void RegisterPowerNet(ParaNet newNet,int Layer)
        {
            allNets.Add(newNet);
            newNet.paranetManager = this;
            ParaMapManager.paraNetGrid.Notify_ParaNetCreated(newNet,Layer);
        }
    }
}
