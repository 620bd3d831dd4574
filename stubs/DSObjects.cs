// Stand-in for Mechanical's interop: the tree (root, objects, projects, collections), the state
// engine, the message database and the class, DispID and cell enums that the add-in reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using Melmedex.Common.Interop.DSObjects;
using Melmedex.Common.Interop.DSObjectTypes;
using Melmedex.Common.Interop.MelvirenCoreObjects;

namespace Melmedex.Common.Interop.DSObjectsAuto
{
    public interface IDSTreeRootAuto
    {
        DSMessageDatabase MessageDatabase { get; }
        StateEngineObject StateEngineObject { get; }
        DSCollection Projects { get; }
        IDSHierarchyObject GetObject(uint id);
    }

    public interface IDSCollectionAuto
    {
        int Count { get; }
        object this[int index] { get; }
    }

    public interface IDSProjectAuto
    {
        DSCollection Models { get; }
    }

    public interface IDSMessageDatabase
    {
        MelvirenDelegate OnAddMessageToDatabase { get; }
        int NumMessages { get; }
        IDSMessage GetMessage(int index);
        void AddMessageString(string message);
    }

    public interface IDSMessage
    {
        string TimeStamp { get; }
        string Text { get; }
        string Kind { get; }
    }

    public class DSTreeRoot : IDSTreeRootAuto
    {
        private readonly Dictionary<uint, DSObject> objects = new Dictionary<uint, DSObject>();

        public DSMessageDatabase MessageDatabase { get; } = new DSMessageDatabase();
        public StateEngineObject StateEngineObject { get; } = new StateEngineObject();
        public DSCollection Projects { get; } = new DSCollection();

        public DSObject Add(uint id, DSCLSID clsid, uint parentId)
        {
            DSObject dsObject = new DSObject(id, (uint)clsid, parentId);
            this.objects[id] = dsObject;
            return dsObject;
        }

        public IDSHierarchyObject GetObject(uint id)
        {
            DSObject dsObject;
            this.objects.TryGetValue(id, out dsObject);
            return dsObject;
        }
    }

    // COM collections count from 1.
    public class DSCollection : List<object>, IDSCollectionAuto
    {
        object IDSCollectionAuto.this[int index]
        {
            get { return this[index - 1]; }
        }
    }

    public class DSProject : IDSProjectAuto
    {
        public DSCollection Models { get; } = new DSCollection();
    }

    public class DSMessage : IDSMessage
    {
        public DSMessage(string text, string kind, string timeStamp)
        {
            this.Text = text;
            this.Kind = kind;
            this.TimeStamp = timeStamp;
        }

        public string TimeStamp { get; }
        public string Text { get; }
        public string Kind { get; }
    }

    public class DSMessageDatabase : IDSMessageDatabase
    {
        public readonly List<IDSMessage> Messages = new List<IDSMessage>();

        public MelvirenDelegate OnAddMessageToDatabase { get; } = new MelvirenDelegate();

        public int NumMessages
        {
            get { return this.Messages.Count; }
        }

        public IDSMessage GetMessage(int index)
        {
            return this.Messages[index];
        }

        public void AddMessageString(string message)
        {
            DSMessage added = new DSMessage(message, "Info",
                DateTime.Now.ToString(CultureInfo.GetCultureInfo("en-US")));
            this.Messages.Add(added);
            this.OnAddMessageToDatabase.Fire(this, added);
        }
    }
}

namespace Melmedex.Common.Interop.DSObjects
{
    public interface IDSHierarchyObject
    {
        void getId(ref uint id);
        void getClsid(ref uint clsid);
        void getParent(ref uint parentId);
    }

    public interface IStateEngineObject
    {
        MelvirenDelegate OnStateEngineUpdate { get; }
        int NumObjects { get; }
        uint get_ObjectId(int index);
        CellState get_CellState(WB2_CellType cellType, uint objectId);
    }

    public class DSObject : IDSHierarchyObject
    {
        private readonly uint id;
        private readonly uint clsid;
        private readonly uint parentId;

        public DSObject(uint id, uint clsid, uint parentId)
        {
            this.id = id;
            this.clsid = clsid;
            this.parentId = parentId;
        }

        public void getId(ref uint id)
        {
            id = this.id;
        }

        public void getClsid(ref uint clsid)
        {
            clsid = this.clsid;
        }

        public void getParent(ref uint parentId)
        {
            parentId = this.parentId;
        }
    }

    public class StateEngineObject : IStateEngineObject
    {
        // The objects of the last update; ids are read from 1.
        public readonly List<uint> Objects = new List<uint>();
        private readonly Dictionary<KeyValuePair<WB2_CellType, uint>, CellState> cellStates =
            new Dictionary<KeyValuePair<WB2_CellType, uint>, CellState>();

        public MelvirenDelegate OnStateEngineUpdate { get; } = new MelvirenDelegate();

        public int NumObjects
        {
            get { return this.Objects.Count; }
        }

        public uint get_ObjectId(int index)
        {
            return this.Objects[index - 1];
        }

        public void SetCellState(WB2_CellType cellType, uint objectId, CellState cellState)
        {
            this.cellStates[new KeyValuePair<WB2_CellType, uint>(cellType, objectId)] = cellState;
        }

        public CellState get_CellState(WB2_CellType cellType, uint objectId)
        {
            CellState cellState;
            if (!this.cellStates.TryGetValue(new KeyValuePair<WB2_CellType, uint>(cellType, objectId), out cellState))
            {
                cellState = CellState.kCacheClean;
            }
            return cellState;
        }
    }
}

namespace Melmedex.Common.Interop.DSObjectTypes
{
    public enum CellState
    {
        kCacheClean = 0,
        kCacheInvalid = 1
    }

    public enum WB2_CellType
    {
        Geometry = 1
    }

    public enum DSCLSID
    {
        GADM_DDOM_PREPPG_TYPE = 1,
        GADM_DDOM_SPARTAN_TYPE,
        GADM_DDOM_ASSEMBLY_TYPE,
        GEOM_MESH_INTERFACE_TYPE,
        GEOPROTO_TYPE,
        CONNECTION_GROUP_TYPE,
        BODYGROUP_TYPE,
        RELTP_PART,
        RELTP_RO_TYPE,
        VERTEX_TYPE,
        EDGE_TYPE,
        com_melmedex_entity_selection,
        MdlModelGrp_TYPE,
        Component_TYPE,
        PARAMETER_MANAGER_TYPE,
        SECTYP_DOE_TYPE,
        CONTACT_MANAGER_TYPE,
        CONREGION_TYPE,
        MATMDL_TYPE,
        UNITS_TYPE,
        MESH_CONTROL_TYPE,
        NODEMOVE_TYPE
    }

    public enum kDispId_BodyGroup
    {
        kDispId_BG_DELETED = 1
    }

    public enum kDispId_Component
    {
        kDispId_NAME_CHANGED = 1,
        kDispId_LAUNCH_MESH,
        kDispId_OBJECT_CHANGED
    }

    public enum kDispId_NodeMove
    {
        kDispId_NM_MOVE_X_VARIABLE = 1,
        kDispId_NM_MOVE_Y_VARIABLE,
        kDispId_NM_MOVE_Z_VARIABLE
    }

    public enum kDispId_ProtoType
    {
        kDispId_PT_RENAMED = 1,
        kDispId_PT_PROPERTY_CHANGED,
        kDispId_PT_UNSUPPRESSED,
        kDispId_PT_SUPPRESSED,
        kDispId_PT_DELETED,
        kDispId_PT_ORDER_CHANGED,
        kDispId_PT_TIME_SOURCE_CHANGED,
        kDispId_PT_THICKNESS_CHANGED,
        kDispId_PT_MATERIAL_CHANGED,
        kDispId_PT_MIDSURFACEOFFSET_CHANGED,
        kDispId_PT_OFFSET_CHANGED,
        kDispId_PT_MESH_OFFSET_CHANGED_FLAG,
        kDispId_PT_GM_WARP_ANGLE_CHANGED,
        kDispId_PT_GM_WARNING_STATE_ENABLED,
        kDispId_PT_GM_TOO_SMALL_FEATURES_WARNING,
        kDispId_PT_GM_TOO_SMALL_GAP_WARNING,
        kDispId_PT_GM_FINESSE_SIZE_FUNCTION_CHANGED,
        kDispId_PT_GM_CURVATURE_SIZE_FUNCTION_CHANGED,
        kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED,
        kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED_SOURCE,
        kDispId_PT_GM_PROXIMITY_SIZE_FUNCTION_CHANGED_TYPE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_SOURCE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_TYPE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_LAYERS,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_LAYERS_TYPE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_GROWTH_RATE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_CHANGED_GROWTH_RATE_TYPE,
        kDispId_PT_GM_INFLATION_SIZE_FUNCTION_TRANSITION_RATIO_CHANGED
    }
}
