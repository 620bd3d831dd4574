using System.Collections.Generic;

namespace Melviren.Meshing.RemoteItf
{
    /// <summary>
    /// Workbench cell types; numbered like Mechanical's WB2_CellType.
    /// </summary>
    public enum WB2CellType
    {
        None = 0,
        Geometry = 1
    }

    /// <summary>
    /// Parameter access; numbered like Mechanical's DSParamAccess.
    /// </summary>
    public enum SimulationParameterAccess
    {
        Modifiable = 0,
        UserCreated = 1
    }

    /// <summary>
    /// Parameter type; numbered like Mechanical's DSParamType.
    /// </summary>
    public enum SimulationParameterType
    {
        Integer = 0,
        Real = 1,
        String = 2,
        Quantity = 3
    }

    /// <summary>
    /// A parameter created in Mechanical, as Workbench receives it.
    /// </summary>
    public class CreateParameterArgs
    {
        public int id;
        public uint folderDSId;
        public SimulationParameterAccess access;
        public SimulationParameterType type;
        public string Name;
        public string Unit;
        public string Value;
        public string QuantityName;
        public string Expression;
        public int ExpressionID;
        public string UnitSystemName;
    }

    /// <summary>
    /// What Workbench hears of Mechanical's state engine and tree.
    /// </summary>
    public interface ISimulationStateEngineEventHandlers
    {
        void UpdateCellState(uint objectId, WB2CellType cellType, int cellState, bool isProtoTypeChange,
            bool isNodeMove, List<uint> consideredChildrenClsid, List<uint> consideredDispid);
        void OnDirty();
    }

    /// <summary>
    /// What Workbench hears of Mechanical's parameters.
    /// </summary>
    public interface ISimulationParameterEventHandlers
    {
        void OnCreateParameter(CreateParameterArgs args);
        void OnRemoveParameter(int paramId);
        void OnOutputParameterChanged(int paramId, string value);
        void OnCADParameterValueChanged(int paramId, string value);
    }

    /// <summary>
    /// Workbench's side of the add-in: every handler connects to it.
    /// </summary>
    public interface ISimulationEventHandlers : ISimulationStateEngineEventHandlers, ISimulationParameterEventHandlers
    {
        void AddMessage(string text, string kind);
        void OnEnableStoppableOperation();
        void OnDisableStoppableOperation();
        void OnTemporaryDatabaseSave();
        void OnAddCADMaterials();
        void OnFileSaveProject();
        void OnRefreshAll();
        void OnRefreshMaterials();
        void OnRefreshGeometry();
        void OnRequestACLERelease();
        void OnACLECheckedOut();
        void OnACLECheckedIn();
        void OnWorkbenchBackupFiles();
        void OnBeforeCleanContactTool();
        void OnUpdateMeshCell();
        void OnDownloadResultsComplete();
        void OnSelectiveGeometryUpdate();
        void OnMeshingWantsToHide();
        void OnMeshAssemblyUpdateRigidTransforms();
        void OnCondensedGeometryEmptyPath();
        void OnMeshFileEmptyPath();
    }
}
