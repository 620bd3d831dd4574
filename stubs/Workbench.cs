// Stand-in for Workbench (WB2): the server side of the add-in's IPC. It keeps what Workbench
// would hold, for the example to print and the tests to read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Melmedex.Common.Interop.DSObjectTypes;
using Melviren.Meshing.RemoteItf;

namespace Workbench
{
    public class CellStateUpdate
    {
        public uint ObjectId;
        public WB2CellType CellType;
        public CellState State;
        public bool IsProtoTypeChange;
        public bool IsNodeMove;
        public List<uint> ConsideredChildrenClsid;
        public List<uint> ConsideredDispid;
    }

    public class WB2 : ISimulationEventHandlers
    {
        public readonly List<string> Messages = new List<string>();
        public bool StopEnabled;
        public readonly List<CellStateUpdate> CellStates = new List<CellStateUpdate>();
        public readonly Dictionary<int, CreateParameterArgs> Parameters = new Dictionary<int, CreateParameterArgs>();
        public readonly List<string> Notifications = new List<string>();

        public void AddMessage(string text, string kind)
        {
            this.Messages.Add(kind + ": " + text);
        }

        public void OnEnableStoppableOperation()
        {
            this.StopEnabled = true;
        }

        public void OnDisableStoppableOperation()
        {
            this.StopEnabled = false;
        }

        public void UpdateCellState(uint objectId, WB2CellType cellType, int cellState, bool isProtoTypeChange,
            bool isNodeMove, List<uint> consideredChildrenClsid, List<uint> consideredDispid)
        {
            this.CellStates.Add(new CellStateUpdate
            {
                ObjectId = objectId,
                CellType = cellType,
                State = (CellState)cellState,
                IsProtoTypeChange = isProtoTypeChange,
                IsNodeMove = isNodeMove,
                ConsideredChildrenClsid = consideredChildrenClsid,
                ConsideredDispid = consideredDispid
            });
        }

        public void OnCreateParameter(CreateParameterArgs args)
        {
            this.Parameters[args.id] = args;
        }

        public void OnRemoveParameter(int paramId)
        {
            this.Parameters.Remove(paramId);
        }

        public void OnOutputParameterChanged(int paramId, string value)
        {
            this.Parameters[paramId].Value = value;
        }

        public void OnCADParameterValueChanged(int paramId, string value)
        {
            this.Parameters[paramId].Value = value;
        }

        public void OnDirty()
        {
            this.Notify();
        }

        public void OnTemporaryDatabaseSave()
        {
            this.Notify();
        }

        public void OnAddCADMaterials()
        {
            this.Notify();
        }

        public void OnFileSaveProject()
        {
            this.Notify();
        }

        public void OnRefreshAll()
        {
            this.Notify();
        }

        public void OnRefreshMaterials()
        {
            this.Notify();
        }

        public void OnRefreshGeometry()
        {
            this.Notify();
        }

        public void OnRequestACLERelease()
        {
            this.Notify();
        }

        public void OnACLECheckedOut()
        {
            this.Notify();
        }

        public void OnACLECheckedIn()
        {
            this.Notify();
        }

        public void OnWorkbenchBackupFiles()
        {
            this.Notify();
        }

        public void OnBeforeCleanContactTool()
        {
            this.Notify();
        }

        public void OnUpdateMeshCell()
        {
            this.Notify();
        }

        public void OnDownloadResultsComplete()
        {
            this.Notify();
        }

        public void OnSelectiveGeometryUpdate()
        {
            this.Notify();
        }

        public void OnMeshingWantsToHide()
        {
            this.Notify();
        }

        public void OnMeshAssemblyUpdateRigidTransforms()
        {
            this.Notify();
        }

        public void OnCondensedGeometryEmptyPath()
        {
            this.Notify();
        }

        public void OnMeshFileEmptyPath()
        {
            this.Notify();
        }

        private void Notify([CallerMemberName] string name = null)
        {
            this.Notifications.Add(name);
        }
    }
}
