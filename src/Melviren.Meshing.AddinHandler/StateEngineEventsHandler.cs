/*
 * Forwards events from the in-process DS application and its state engine to a remote set of
 * simulation event handlers. The constructor wraps handler methods in delegates. Initialize turns
 * those delegates into native function pointers and adds them to six callback lists on the state
 * engine object and the DS app object, and Close removes them again using the same stored
 * pointers. Connect obtains the remote handler proxy, and OnStateEngineUpdate, OnObjectDeleted,
 * OnObjectChanged and OnAfterObjectDeleted each return 0 without acting until that proxy exists.
 * When an event touches a geometry-related tree object, the handlers work out the id of the owning
 * model or parent object and pass it on through UpdateCellStateInWB2IfNecessary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Melviren.IPC.Remoting.Common;
using Melviren.Meshing.RemoteItf;
using Melmedex.Common.Interop.MelmedexWB;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSObjects;
using Melmedex.Common.Interop.DSObjectTypes;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melmedex.Common.Interop.SimulationUIHandlers;


namespace Melviren.Meshing.AddinHandler
{
    public partial class StateEngineEventsHandler : IMeshingAddinHandler
    {
        private const string handlerName = "StateEngineEventsHandler";
        IWB wb;
        MeshingAddinMgr simulationAddinMgr;
        IDSAppObject dsAppObject;
        /// <summary>
        /// Native pointers handed to the callback lists by Initialize. Close passes these exact
        /// values to RemoveCFncPtr, so they must keep the values Initialize assigned for the
        /// removal to match.
        /// </summary>
        private IntPtr onStateEngineUpdatePtr = IntPtr.Zero;
        private IntPtr onObjectDeletedPtr = IntPtr.Zero;
        private IntPtr onObjectAddedPtr = IntPtr.Zero;
        private IntPtr onObjectChangedPtr = IntPtr.Zero;
        private IntPtr onAfterObjectDeletedPtr = IntPtr.Zero;
        private IntPtr onDirtyPtr = IntPtr.Zero;
        /// <summary>
        /// These delegates are kept in fields so they stay reachable while native code holds the
        /// function pointers made from them. If a delegate were only a local, the garbage collector
        /// could reclaim it and a later callback would jump to a freed thunk.
        /// </summary>
        MelvirenDelegateFunc onStateEngineUpdateDelegate, onObjectDeletedDelegate, onObjectAddedDelegate,
            onObjectChangedDelegate, onAfterObjectDeletedDelegate, onDirtyDelegate;
        IStateEngineObject stateEngineObject;
        /// <summary>
        /// Set by a completed Close and cleared by Initialize, so a second Close does nothing until
        /// the handler is initialized again.
        /// </summary>
        private bool closed = false;
        ISimulationStateEngineEventHandlers simulationStateEngineEventHandlers;
        ISimulationUIMgr simulationUIMgr;
        /// <summary>
        /// Remembers a cell state per cell type. OnObjectDeleted drops the Geometry entry when a
        /// geometry-level object is deleted.
        /// </summary>
        Dictionary<WB2CellType, Melmedex.Common.Interop.DSObjectTypes.CellState> lastCellState =
            new Dictionary<WB2CellType, Melmedex.Common.Interop.DSObjectTypes.CellState>();

        public StateEngineEventsHandler(MeshingAddinMgr mgr)
        {
            // The handler registers itself with the manager before its own fields are set, so the
            // manager holds this instance from the start of construction.
            mgr.RegisterHandler(Handlers.SimulationEngineEventHander, this);
            this.simulationAddinMgr = mgr;
            // Adding a method to a null delegate field creates a single-target delegate. Each of
            // the six fields ends up wrapping exactly one handler method.
            this.onStateEngineUpdateDelegate += OnStateEngineUpdate;
            this.onObjectDeletedDelegate += OnObjectDeleted;
            this.onObjectAddedDelegate += OnObjectAdded;
            this.onObjectChangedDelegate += OnObjectChanged;
            this.onAfterObjectDeletedDelegate += OnAfterObjectDeleted;
            this.onDirtyDelegate += OnDirty;
        }

        /// <summary>
        /// Returns false without registering anything if the DS applet is not loaded or has no
        /// state engine object. Returns true once all six pointers have been added.
        /// </summary>
        public bool Initialize()
        {
            closed = false;
            wb = this.simulationAddinMgr.WB;
            IApplet applet = wb.AppletList.get_WBApplet("DSApplet");
            // InMemory of 0 means the applet is not loaded. There is then no app object to attach
            // callbacks to.
            if (applet.InMemory == 0)
            {
                return false;
            }
            IWBApplet wbApplet = applet.Applet;
            dsAppObject = wbApplet.App as IDSAppObject;
            // StateEngineObject is read from the tree root and cast. A null result stops
            // initialization before any pointer is created.
            stateEngineObject = (dsAppObject.Tree as IDSTreeRootAuto).StateEngineObject as IStateEngineObject;
            if (stateEngineObject == null)
            {
                return false;
            }

            // This is a direct cast, so a map entry of another type throws InvalidCastException
            // here, outside the try block.
            this.simulationUIMgr = (ISimulationUIMgr)wb.Session.get_GenericDataMap("SimulationUIHandler");
            try
            {
                // Each pair of steps creates a pointer, stores it in its field and adds it to one
                // callback list. If any step throws, the pointers added before that step stay
                // registered, and the method logs the error and returns false.
                onStateEngineUpdatePtr = Marshal.GetFunctionPointerForDelegate(onStateEngineUpdateDelegate);
                (stateEngineObject.OnStateEngineUpdate as INoMarshalMelvirenDelegate).AddCFncPtr(this.onStateEngineUpdatePtr);
                onObjectDeletedPtr = Marshal.GetFunctionPointerForDelegate(onObjectDeletedDelegate);
                (dsAppObject.OnObjectDeleted as INoMarshalMelvirenDelegate).AddCFncPtr(this.onObjectDeletedPtr);
                onObjectAddedPtr = Marshal.GetFunctionPointerForDelegate(onObjectAddedDelegate);
                (dsAppObject.OnObjectAdded as INoMarshalMelvirenDelegate).AddCFncPtr(this.onObjectAddedPtr);
                onObjectChangedPtr = Marshal.GetFunctionPointerForDelegate(onObjectChangedDelegate);
                (dsAppObject.OnObjectChanged as INoMarshalMelvirenDelegate).AddCFncPtr(this.onObjectChangedPtr);
                onAfterObjectDeletedPtr = Marshal.GetFunctionPointerForDelegate(onAfterObjectDeletedDelegate);
                (dsAppObject.OnAfterObjectDeleted as INoMarshalMelvirenDelegate).AddCFncPtr(this.onAfterObjectDeletedPtr);
                onDirtyPtr = Marshal.GetFunctionPointerForDelegate(onDirtyDelegate);
                (dsAppObject.OnDirty as INoMarshalMelvirenDelegate).AddCFncPtr(this.onDirtyPtr);
            }
            catch (Exception e)
            {
                // Debugger.Log writes only when a debugger is attached and listening. Otherwise
                // the failure is visible only through the false return.
                System.Diagnostics.Debugger.Log(0, "Error", e.ToString());
                return false;
            }
            return true;
        }

        public void Connect()
        {
            // The proxy is requested for the ISimulationEventHandlers type and then narrowed with
            // "as". A proxy that does not implement ISimulationStateEngineEventHandlers therefore
            // ends as null and leads to the exception below.
            simulationStateEngineEventHandlers =
                ((IConnection)simulationAddinMgr.ClientToServerConnection).Connect(
                typeof(ISimulationEventHandlers)) as ISimulationStateEngineEventHandlers;
            if (simulationStateEngineEventHandlers == null)
            {
                throw new InvalidOperationException(
                    "Unable to connect StateEngineEventsHandlder from Mechanical to Workbench.");
            }
        }

        public void Close()
        {
            // A repeated Close returns at once. Because closed is set only at the end, the early
            // returns below leave it false, and a later Close will try again.
            if (closed)
            {
                return;
            }
            IApplet applet = wb.AppletList.get_WBApplet("DSApplet");
            if (applet.InMemory == 0)
            {
                return;
            }
            IWBApplet wbApplet = applet.Applet;
            // The app object and state engine are looked up again rather than reused. The removal
            // therefore goes to the objects that are current at close time.
            dsAppObject = wbApplet.App as IDSAppObject;
            stateEngineObject = (dsAppObject.Tree as IDSTreeRootAuto).StateEngineObject as IStateEngineObject;
            if (stateEngineObject == null)
            {
                return;
            }

            // All six removals share one try block. If one throws, the removals after it are
            // skipped, but the handler is still marked closed.
            try
            {
                (stateEngineObject.OnStateEngineUpdate as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onStateEngineUpdatePtr);
                (dsAppObject.OnObjectDeleted as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onObjectDeletedPtr);
                (dsAppObject.OnObjectAdded as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onObjectAddedPtr);
                (dsAppObject.OnObjectChanged as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onObjectChangedPtr);
                (dsAppObject.OnAfterObjectDeleted as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onAfterObjectDeletedPtr);
                (dsAppObject.OnDirty as INoMarshalMelvirenDelegate).RemoveCFncPtr(
                    this.onDirtyPtr);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debugger.Log(0, "Error", e.ToString());
            }
            closed = true;
        }

        /// <summary>
        /// Terminate has no teardown of its own and does the same work as Close, including the
        /// guard against running twice.
        /// </summary>
        public void Terminate()
        {
            Close();
        }

        #region State engine event handlers
        /// <summary>
        /// The state engine keeps a list of affected object ids. Each id is mapped to a Geometry
        /// cell id where its class is known, and any cell that is not kCacheClean is forwarded.
        /// </summary>
        public int OnStateEngineUpdate(object sender, object args)
        {
            if (this.simulationStateEngineEventHandlers == null)
            {
                return 0;
            }
            // TreeNoCreate is used so that handling an event never creates the tree. With no tree
            // there is nothing to report.
            IDSTreeRootAuto treeRoot = dsAppObject.TreeNoCreate as IDSTreeRootAuto;
            if (treeRoot == null)
            {
                return 0;
            }

            IStateEngineObject stateEngineObject = treeRoot.StateEngineObject as IStateEngineObject;
            int cObjects = stateEngineObject.NumObjects;
            // The state engine list is 1-based. With NumObjects = 3, get_ObjectId is called for i
            // = 1, 2 and 3.
            for (int i = 1; i <= cObjects; ++i)
            {
                uint objectId = stateEngineObject.get_ObjectId(i);
                IDSHierarchyObject dsObject = treeRoot.GetObject(objectId) as IDSHierarchyObject;
                if (dsObject != null)
                {
                    WB2CellType eCellType = WB2CellType.None;
                    uint clsid = 0;
                    dsObject.getClsid(ref clsid);
                    switch ((DSCLSID)clsid)
                    {
                        //Geometry
                        case DSCLSID.GADM_DDOM_PREPPG_TYPE:
                        case DSCLSID.GEOM_MESH_INTERFACE_TYPE:
                        case DSCLSID.GADM_DDOM_SPARTAN_TYPE:
                        case DSCLSID.GADM_DDOM_ASSEMBLY_TYPE:
                            eCellType = WB2CellType.Geometry;
                            break;
                        //Dependency on parent
                        case DSCLSID.CONNECTION_GROUP_TYPE:
                        case DSCLSID.BODYGROUP_TYPE:
                        case DSCLSID.RELTP_PART:
                        case DSCLSID.VERTEX_TYPE:
                        case DSCLSID.EDGE_TYPE:
                            // objectId is overwritten with the parent's id. The cell-state query
                            // and the update below therefore use the parent, not the object the
                            // state engine reported.
                            dsObject.getParent(ref objectId);
                            eCellType = WB2CellType.Geometry;
                            break;
                        case DSCLSID.com_melmedex_entity_selection:
                            // For an entity selection, objectId becomes the parent of the
                            // selection's parent. With selection 40, whose parent is contact tool
                            // 30, whose parent is 20, the cell for 20 is queried.
                            GetContactToolObjectIDAndCellType(treeRoot, dsObject, ref objectId, ref eCellType);
                            break;
                    }
                    // Classes not listed in the switch keep WB2CellType.None and are skipped.
                    if (eCellType != WB2CellType.None)
                    {
                        Melmedex.Common.Interop.DSObjectTypes.CellState cellState = stateEngineObject.get_CellState(
                            (Melmedex.Common.Interop.DSObjectTypes.WB2_CellType)eCellType, objectId);
                        // Clean cells are not forwarded. Only states that differ from kCacheClean
                        // reach UpdateCellStateInWB2IfNecessary.
                        if (cellState != Melmedex.Common.Interop.DSObjectTypes.CellState.kCacheClean)
                        {
                            if (clsid == (uint)DSCLSID.com_melmedex_entity_selection)
                            {
                                // Entity selections use the longer overload with true in the fifth
                                // position. OnObjectDeleted fills that position from a variable
                                // named isNodeMove. Every other class uses the defaults of the
                                // three-argument overload.
                                UpdateCellStateInWB2IfNecessary(objectId, eCellType, cellState, false,
                                    true,
                                    null, null);
                            }
                            else
                            {
                                UpdateCellStateInWB2IfNecessary(objectId, eCellType, cellState);
                            }
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Notify WB2 cell state of object changed if necessary
        /// </summary>
        /// <param name="objectID">id of the object</param>
        /// <param name="cellType">type of the cell</param>
        /// <param name="cellState">updated state of the cell</param>
        private void UpdateCellStateInWB2IfNecessary(uint objectID, WB2CellType cellType, Melmedex.Common.Interop.DSObjectTypes.CellState cellState)
        {
            // The short form passes false for both flags and null for both filter lists.
            UpdateCellStateInWB2IfNecessary(objectID, cellType, cellState, false, false, null, null);
        }

        /// <summary>
        /// Rewrites objectId to the id of the parent of dsObject's parent, and sets the cell type
        /// to Geometry. The contact tool is looked up from the tree root by its id.
        /// </summary>
        private static void GetContactToolObjectIDAndCellType(IDSTreeRootAuto treeRoot, IDSHierarchyObject dsObject, ref uint objectId, ref WB2CellType eCellType)
        {
            uint contactToolID = 0;
            dsObject.getParent(ref contactToolID);
            IDSHierarchyObject dsContactTool = treeRoot.GetObject(contactToolID) as IDSHierarchyObject;
            uint clsidContactTool = 0;
            dsContactTool.getClsid(ref clsidContactTool);
            // getParent overwrites objectId, so the caller's original id is lost after this call.
            dsContactTool.getParent(ref objectId);
            eCellType = WB2CellType.Geometry;
        }

        public int OnObjectDeleted(object sender, object args)
        {
            if (this.simulationStateEngineEventHandlers == null)
            {
                return 0;
            }

            // For this event the deleted object arrives in args, not in sender. Anything that is
            // not an IDSHierarchyObject is ignored.
            IDSHierarchyObject dsObject = args as IDSHierarchyObject;
            if (dsObject != null)
            {
                uint id = 0;
                dsObject.getId(ref id);

                WB2CellType cellType = WB2CellType.None;
                uint clsid = 0;
                dsObject.getClsid(ref clsid);
                switch ((DSCLSID)clsid)
                {
                    // Deleting one of these geometry-level objects changes no cell directly. It
                    // only clears the remembered Geometry state below.
                    case DSCLSID.MdlModelGrp_TYPE:
                    case DSCLSID.GEOM_MESH_INTERFACE_TYPE:
                        cellType = WB2CellType.Geometry;
                        break;
                    case DSCLSID.Component_TYPE:
                    case DSCLSID.PARAMETER_MANAGER_TYPE:
                    case DSCLSID.SECTYP_DOE_TYPE:
                    case DSCLSID.CONTACT_MANAGER_TYPE:
                    case DSCLSID.CONREGION_TYPE:
                    case DSCLSID.MATMDL_TYPE:
                    case DSCLSID.UNITS_TYPE:
                    case DSCLSID.MESH_CONTROL_TYPE:
                        // Deleting any of these model-level children invalidates the model's
                        // Geometry cell. The deleted object's class id is passed as the only child
                        // class to consider, and the prototype flag is set. cellType stays None
                        // here, so lastCellState is left alone.
                        uint modelID = GetModelID();
                        WB2CellType modelCellType = WB2CellType.Geometry;
                        Melmedex.Common.Interop.DSObjectTypes.CellState modelCellState =
                            Melmedex.Common.Interop.DSObjectTypes.CellState.kCacheInvalid;
                        bool isProtoTypeChange = true;
                        bool isNodeMove = false;
                        List<uint> childrenStateToConsider = new List<uint>();
                        childrenStateToConsider.Add(clsid);

                        UpdateCellStateInWB2IfNecessary(modelID, modelCellType, modelCellState,
                                isProtoTypeChange, isNodeMove,
                                childrenStateToConsider,
                                null);
                        break;
                }

                // Removing a missing key is harmless, so the ContainsKey check only avoids a
                // redundant call.
                if (cellType != WB2CellType.None)
                {
                    if (lastCellState.ContainsKey(cellType))
                    {
                        lastCellState.Remove(cellType);
                    }
                }
            }
            return 0;
        }

        public int OnObjectChanged(object sender, object args)
        {
            if (this.simulationStateEngineEventHandlers == null)
            {
                return 0;
            }

            // For this event sender is the changed object and args carries the property change.
            // Both must have the expected types, or nothing happens.
            IDSHierarchyObject dsObject = sender as IDSHierarchyObject;
            IMelvirenPropertyChangeEventArgs propChangeArgs = args as IMelvirenPropertyChangeEventArgs;
            if (dsObject != null && propChangeArgs != null)
            {
                uint id = 0;
                WB2CellType cellType = WB2CellType.None;
                List<UInt32> consideredChildrenClsid = null;
                List<UInt32> consideredDispid = null;
                UInt32 clsid = 0;
                dsObject.getClsid(ref clsid);
                // Each matching case points id at the model (or, in the default case, at the
                // grandparent), sets Geometry, and builds one-element lists holding the changed
                // object's class id and the changed DispID. These act as filters for the update
                // call.
                switch ((DSCLSID)clsid)
                {
                    case DSCLSID.PARAMETER_MANAGER_TYPE:
                        id = GetModelID();
                        cellType = WB2CellType.Geometry;
                        consideredChildrenClsid = new List<uint>();
                        consideredChildrenClsid.Add(clsid);
                        consideredDispid = new List<uint>();
                        consideredDispid.Add(propChangeArgs.DispID);
                        break;
                    case DSCLSID.RELTP_RO_TYPE:
                        // Only the BG_DELETED DispID is acted on. Any other DispID leaves id at 0,
                        // and nothing is sent.
                        switch ((kDispId_BodyGroup)propChangeArgs.DispID)
                        {
                            case kDispId_BodyGroup.kDispId_BG_DELETED:
                                id = GetModelID();
                                cellType = WB2CellType.Geometry;
                                consideredChildrenClsid = new List<uint>();
                                consideredChildrenClsid.Add(clsid);
                                consideredDispid = new List<uint>();
                                consideredDispid.Add(propChangeArgs.DispID);
                                break;
                        }
                        break;
                    case DSCLSID.SECTYP_DOE_TYPE:
                        switch ((kDispId_ProtoType)propChangeArgs.DispID)
                        {
                            case kDispId_ProtoType.kDispId_PT_RENAMED:
                            case kDispId_ProtoType.kDispId_PT_PROPERTY_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_UNSUPPRESSED:
                            case kDispId_ProtoType.kDispId_PT_SUPPRESSED:
                            case kDispId_ProtoType.kDispId_PT_DELETED:
                            case kDispId_ProtoType.kDispId_PT_ORDER_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_TIME_SOURCE_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_THICKNESS_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_MATERIAL_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_MIDSURFACEOFFSET_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_OFFSET_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_MESH_OFFSET_CHANGED_FLAG:
                            case kDispId_ProtoType.kDispId_PT_GM_WARP_ANGLE_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_GM_WARNING_STATE_ENABLED:
                            case kDispId_ProtoType.kDispId_PT_GM_TOO_SMALL_FEATURES_WARNING:
                            case kDispId_ProtoType.kDispId_PT_GM_TOO_SMALL_GAP_WARNING:
                            case kDispId_ProtoType.kDispId_PT_GM_FINESSE_SIZE_FUNCTION_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_GM_CURVATURE_SIZE_FUNCTION_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED_SOURCE:
                            case kDispId_ProtoType.kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED_TYPE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_SOURCE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_TYPE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_LAYERS:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_LAYERS_TYPE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_GROWTH_RATE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_GROWTH_RATE_TYPE:
                            case kDispId_ProtoType.kDispId_PT_GM_INFLATION_SIZE_FUNCTION_TRANSITION_RATIO_CHANGED:
                                id = GetModelID();
                                cellType = WB2CellType.Geometry;
                                consideredChildrenClsid = new List<uint>();
                                consideredChildrenClsid.Add(clsid);
                                consideredDispid = new List<uint>();
                                consideredDispid.Add(propChangeArgs.DispID);
                                break;
                        }
                        break;

                    case DSCLSID.Component_TYPE:
                        switch ((kDispId_Component)propChangeArgs.DispID)
                        {
                            case kDispId_Component.kDispId_NAME_CHANGED:
                            case kDispId_Component.kDispId_LAUNCH_MESH:
                            case kDispId_Component.kDispId_OBJECT_CHANGED:
                                {
                                    id = GetModelID();
                                    cellType = WB2CellType.Geometry;
                                    consideredChildrenClsid = new List<uint>();
                                    consideredChildrenClsid.Add(clsid);
                                    consideredDispid = new List<uint>();
                                    consideredDispid.Add(propChangeArgs.DispID);
                                }
                                break;
                        }
                        // A DispID of 1 takes the same path as the three named ids above. If it is
                        // also one of them, the same values are simply rebuilt.
                        if (propChangeArgs.DispID == 1)
                        {
                            id = GetModelID();
                            cellType = WB2CellType.Geometry;
                            consideredChildrenClsid = new List<uint>();
                            consideredChildrenClsid.Add(clsid);
                            consideredDispid = new List<uint>();
                            consideredDispid.Add(propChangeArgs.DispID);
                        }
                        break;
                    case DSCLSID.CONTACT_MANAGER_TYPE:
                    case DSCLSID.CONREGION_TYPE:
                        {
                            id = GetModelID();
                            cellType = WB2CellType.Geometry;
                            consideredChildrenClsid = new List<uint>();
                            consideredChildrenClsid.Add(clsid);
                            consideredDispid = new List<uint>();
                            consideredDispid.Add(propChangeArgs.DispID);
                        }
                        break;
                    case DSCLSID.MATMDL_TYPE:
                    case DSCLSID.UNITS_TYPE:
                    case DSCLSID.MESH_CONTROL_TYPE:
                        {
                            id = GetModelID();
                            cellType = WB2CellType.Geometry;
                            consideredChildrenClsid = new List<uint>();
                            consideredChildrenClsid.Add(clsid);
                            consideredDispid = new List<uint>();
                            consideredDispid.Add(propChangeArgs.DispID);
                        }
                        break;
                    case DSCLSID.NODEMOVE_TYPE:
                        switch ((kDispId_NodeMove)propChangeArgs.DispID)
                        {
                            case kDispId_NodeMove.kDispId_NM_MOVE_X_VARIABLE:
                            case kDispId_NodeMove.kDispId_NM_MOVE_Y_VARIABLE:
                            case kDispId_NodeMove.kDispId_NM_MOVE_Z_VARIABLE:
                                {
                                    id = GetModelID();
                                    cellType = WB2CellType.Geometry;
                                    consideredChildrenClsid = new List<uint>();
                                    consideredChildrenClsid.Add(clsid);
                                    consideredDispid = new List<uint>();
                                    consideredDispid.Add(propChangeArgs.DispID);
                                }
                                break;
                        }
                        break;
                    default:
                        // For other classes the parent decides. A change under a GEOPROTO or
                        // BODYGROUP parent, or a contact-type object under a CONNECTION_GROUP,
                        // targets the parent's parent.
                        IDSTreeRootAuto treeRoot = dsAppObject.TreeNoCreate as IDSTreeRootAuto;
                        if (treeRoot != null)
                        {
                            uint parentID = 0;
                            dsObject.getParent(ref parentID);
                            IDSHierarchyObject dsParentObject = treeRoot.GetObject(parentID) as IDSHierarchyObject;
                            if (dsParentObject != null)
                            {
                                uint parentClsid = 0;
                                dsParentObject.getClsid(ref parentClsid);
                                // The switch compares the raw uint, so each case label is cast
                                // from DSCLSID.
                                switch (parentClsid)
                                {
                                    case (uint)DSCLSID.GEOPROTO_TYPE:
                                    case (uint)DSCLSID.BODYGROUP_TYPE:
                                        {
                                            // id becomes the grandparent of the changed object.
                                            // For example, child 50 under body group 45 under 12
                                            // gives id 12.
                                            dsParentObject.getParent(ref id);
                                            cellType = WB2CellType.Geometry;
                                            consideredChildrenClsid = new List<uint>();
                                            consideredChildrenClsid.Add(clsid);
                                            consideredDispid = new List<uint>();
                                            consideredDispid.Add(propChangeArgs.DispID);
                                        }
                                        break;
                                    case (uint)DSCLSID.CONNECTION_GROUP_TYPE:
                                        if (IsChangeToContactObjectForDataTransfer(clsid))
                                        {
                                            dsParentObject.getParent(ref id);
                                            cellType = WB2CellType.Geometry;
                                            consideredChildrenClsid = new List<uint>();
                                            consideredChildrenClsid.Add(clsid);
                                            consideredDispid = new List<uint>();
                                            consideredDispid.Add(propChangeArgs.DispID);
                                        }
                                        break;
                                }
                            }
                        }
                        break;
                }

                // id stays 0 when no case matched, or when GetModelID found no model. In both
                // cases no update is sent.
                if (id != 0)
                {
                    // Every forwarded property change is reported as kCacheInvalid with the
                    // prototype flag set, along with the filter lists built above.
                    UpdateCellStateInWB2IfNecessary(id,
                        cellType, Melmedex.Common.Interop.DSObjectTypes.CellState.kCacheInvalid,
                        true,
                        false,
                        consideredChildrenClsid,
                        consideredDispid);
                }
            }
            return 0;
        }

        /// <summary>
        /// True for contact manager and contact region objects, and false for every other class id.
        /// </summary>
        private bool IsChangeToContactObjectForDataTransfer(uint clsid)
        {
            switch ((DSCLSID)clsid)
            {
                case DSCLSID.CONTACT_MANAGER_TYPE:
                case DSCLSID.CONREGION_TYPE:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Invalidates the model's Geometry cell with the prototype flag set and no filter lists.
        /// Nothing is sent when there is no model.
        /// </summary>
        private void MarkModelCellModifiedDueToGrandchildOfModelObjectChange(
            IDSHierarchyObject dsObject)
        {
            uint modelID = GetModelID();
            WB2CellType modelCellType = WB2CellType.Geometry;
            Melmedex.Common.Interop.DSObjectTypes.CellState modelCellState =
                Melmedex.Common.Interop.DSObjectTypes.CellState.kCacheInvalid;
            bool isProtoTypeChange = true;
            bool isNodeMove = false;
            if (modelID != 0)
            {
                UpdateCellStateInWB2IfNecessary(modelID, modelCellType, modelCellState,
                        isProtoTypeChange, isNodeMove,
                        null,
                        null);
            }
        }

        /// <summary>
        /// Runs after a deletion has finished, so the state engine already reflects it. The model's
        /// current Geometry state is read and forwarded rather than assumed invalid.
        /// </summary>
        public int OnAfterObjectDeleted(object sender, object args)
        {
            if (this.simulationStateEngineEventHandlers == null)
            {
                return 0;
            }

            IMelvirenObjectChangedEventArgs changeArgs = args as IMelvirenObjectChangedEventArgs;
            if (changeArgs != null)
            {
                // Only part and entity-selection deletions are handled here. All other class ids
                // are ignored.
                if (changeArgs.ObjectCLSID == (UInt32)DSCLSID.RELTP_PART 
                    || changeArgs.ObjectCLSID == (UInt32)DSCLSID.com_melmedex_entity_selection)
                {
                    uint modelID = GetModelID();
                    if (modelID != 0)
                    {
                        IDSTreeRootAuto treeRoot = dsAppObject.TreeNoCreate as IDSTreeRootAuto;
                        Melmedex.Common.Interop.DSObjectTypes.CellState modelCellState = 
                            ((IStateEngineObject)treeRoot.StateEngineObject).get_CellState(
                            (Melmedex.Common.Interop.DSObjectTypes.WB2_CellType)WB2CellType.Geometry, modelID);
                        // Forwarded through the short overload, so both flags are false and
                        // neither filter list is set.
                        UpdateCellStateInWB2IfNecessary(modelID, WB2CellType.Geometry, modelCellState);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the id of the first model of the first project, or 0 when the tree, the
        /// projects, the first project, the models or the first model is absent.
        /// </summary>
        private UInt32 GetModelID()
        {
            IDSTreeRootAuto dsRootObj = dsAppObject.TreeNoCreate as IDSTreeRootAuto;
            if (dsRootObj != null)
            {
                if (dsRootObj.Projects != null)
                {
                    IDSCollectionAuto projects = dsRootObj.Projects as IDSCollectionAuto;
                    if (projects != null && projects.Count > 0)
                    {
                        // These collections are indexed from 1, so projects[1] and models[1] are
                        // the first entries. An empty collection is caught by the Count checks
                        // above.
                        IDSProjectAuto project = projects[1] as IDSProjectAuto;
                        if (project != null)
                        {
                            IDSCollectionAuto models = project.Models as IDSCollectionAuto;
                            if (models != null && models.Count > 0)
                            {
                                IDSHierarchyObject model = models[1] as IDSHierarchyObject;
                                if (model != null)
                                {
                                    UInt32 modelID = 0;
                                    model.getId(ref modelID);
                                    return modelID;
                                }
                            }
                        }
                    }
                }
            }
            return 0;
        }

        #endregion

        #region IMeshingAddinHandler Members

        public string Name
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public Type Type
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        #endregion
    }
}
