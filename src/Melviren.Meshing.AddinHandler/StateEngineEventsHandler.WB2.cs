/*
 * Reports state-engine changes to Workbench. OnObjectAdded walks up two levels in the tree, and
 * when the added object is a grandchild of the model it calls
 * MarkModelCellModifiedDueToGrandchildOfModelObjectChange. OnDirty queues WB2's OnDirty.
 * UpdateCellStateInWB2IfNecessary queues a cell-state update unless it repeats the last state
 * sent. The lastCellState dictionary is shared state holding what was last queued, keyed by cell
 * type only and not by object. Nothing is done while no handler is connected, and every handler
 * returns 0.
 */
using System.Collections.Generic;
using Melviren.Meshing.RemoteItf;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSObjects;
using Melmedex.Common.Interop.DSObjectTypes;

namespace Melviren.Meshing.AddinHandler
{
    public partial class StateEngineEventsHandler
    {
        #region State engine event handlers

        public int OnObjectAdded(object sender, object args)
        {
            // Checked first so the tree lookups are skipped when there is no one to report to.
            if (this.simulationStateEngineEventHandlers == null)
            {
                return 0;
            }

            IDSHierarchyObject dsObject = args as IDSHierarchyObject;
            IDSTreeRootAuto treeRoot = dsAppObject.TreeNoCreate as IDSTreeRootAuto;
            // Args that are not a hierarchy object, or a missing tree root, end the handler with
            // nothing reported.
            if (dsObject != null && treeRoot != null)
            {
                uint parentID = 0;
                dsObject.getParent(ref parentID);
                // A parent id that does not resolve to a hierarchy object stops the check.
                IDSHierarchyObject dsParentObject = treeRoot.GetObject(parentID) as IDSHierarchyObject;
                if (dsParentObject != null)
                {
                    uint grandparentID = 0;
                    dsParentObject.getParent(ref grandparentID);
                    // Example: object 12 under parent 7, whose parent is the model with id 3,
                    // gives parentID 7 and grandparentID 3. That equals GetModelID(), so the model
                    // cell is marked. A direct child of the model has the model itself as parent
                    // and is not reported here.
                    if (grandparentID == GetModelID())
                    {
                        MarkModelCellModifiedDueToGrandchildOfModelObjectChange(dsObject);
                    }
                }
            }
            return 0;
        }

        public int OnDirty(object sender, object args)
        {
            ISimulationStateEngineEventHandlers wb2 = this.simulationStateEngineEventHandlers;
            if (wb2 == null)
            {
                return 0;
            }

            this.simulationAddinMgr.ExecuteAsynchronousSerializedCallback(
                delegate { wb2.OnDirty(); }, null, null);
            return 0;
        }

        /// <summary>
        /// Notify WB2 cell state of object changed if necessary: when it differs from the last
        /// state sent for that cell type, or on a prototype change.
        /// </summary>
        private void UpdateCellStateInWB2IfNecessary(uint objectID, WB2CellType cellType, CellState cellState,
            bool isProtoTypeChange, bool isNodeMove, List<uint> consideredChildrenClsid, List<uint> consideredDispid)
        {
            ISimulationStateEngineEventHandlers wb2 = this.simulationStateEngineEventHandlers;
            CellState lastState;
            // The first state for a cell type is always sent because TryGetValue fails. Example:
            // Geometry kCacheInvalid is sent, a second kCacheInvalid for any object is skipped
            // because the key is the cell type, and a later kCacheClean is sent and stored. A
            // prototype change is sent even when the state repeats.
            if (wb2 == null
                || (!isProtoTypeChange && lastCellState.TryGetValue(cellType, out lastState) && lastState == cellState))
            {
                return;
            }

            // The state is recorded when it is queued, so later calls compare against what was
            // queued and not against what WB2 handled.
            lastCellState[cellType] = cellState;
            this.simulationAddinMgr.ExecuteAsynchronousSerializedCallback(
                delegate
                {
                    // The cell state is cast to int because the interface takes an int; the two
                    // lists are captured by reference, not copied here.
                    wb2.UpdateCellState(objectID, cellType, (int)cellState, isProtoTypeChange, isNodeMove,
                        consideredChildrenClsid, consideredDispid);
                }, null, null);
        }

        #endregion
    }
}
