// Stand-in for Mechanical's interop: the DS application object, with one event object for each
// event the add-in subscribes to, its tree, GUI state and add-in caller.
using Melmedex.Common.Interop.DSGUIState;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.MelvirenCoreObjects;

namespace Melmedex.Common.Interop.DSWBApplet
{
    public interface IDSAppObject
    {
        DSTreeRoot Tree { get; }
        DSTreeRoot TreeNoCreate { get; }
        GUIState GUIState { get; }
        DSAlbionSimAddinCaller AlbionSimAddinCaller { get; }
        bool NinjaMechanicalIsHidden { get; }

        MelvirenDelegate OnAfterSave { get; }
        MelvirenDelegate OnTemporaryDatabaseSave { get; }
        MelvirenDelegate OnProcessingStateStarted { get; }
        MelvirenDelegate OnProcessingStateFinished { get; }
        MelvirenDelegate OnAddCADMaterials { get; }
        MelvirenDelegate OnRefreshAll { get; }
        MelvirenDelegate OnRefreshMaterials { get; }
        MelvirenDelegate OnRefreshGeometry { get; }
        MelvirenDelegate OnRequestACLERelease { get; }
        MelvirenDelegate OnACLECheckedOut { get; }
        MelvirenDelegate OnACLECheckedIn { get; }
        MelvirenDelegate OnWorkbenchBackupFiles { get; }
        MelvirenDelegate OnBeforeCleanContactTool { get; }
        MelvirenDelegate OnDownloadResultsComplete { get; }
        MelvirenDelegate OnSelectiveGeometryUpdate { get; }
        MelvirenDelegate OnMechanicalWantsToHide { get; }
        MelvirenDelegate OnSetModelAssemblyRigidTransforms { get; }
        MelvirenDelegate OnCondensedGeometryEmptyPath { get; }
        MelvirenDelegate OnMeshFileEmptyPath { get; }
        MelvirenDelegate OnObjectChanged { get; }
        MelvirenDelegate OnObjectAdded { get; }
        MelvirenDelegate OnObjectDeleted { get; }
        MelvirenDelegate OnAfterObjectDeleted { get; }
        MelvirenDelegate OnDirty { get; }
        MelvirenDelegate OnCreateParameter { get; }
        MelvirenDelegate OnRemoveParameter { get; }
        MelvirenDelegate OnOutputParameterChanged { get; }
        MelvirenDelegate OnCADParameterValueChanged { get; }
    }

    public interface IDSAlbionSimAddinCaller
    {
        MelvirenDelegate OnFileSaveProject { get; }
        MelvirenDelegate OnUpdateMeshCell { get; }
        MelvirenDelegate OnSolve { get; }
    }

    public class DSAlbionSimAddinCaller : IDSAlbionSimAddinCaller
    {
        public MelvirenDelegate OnFileSaveProject { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnUpdateMeshCell { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnSolve { get; } = new MelvirenDelegate();
    }

    public class DSAppObject : IDSAppObject
    {
        public DSTreeRoot Tree { get; } = new DSTreeRoot();
        public GUIState GUIState { get; } = new GUIState();
        public DSAlbionSimAddinCaller AlbionSimAddinCaller { get; } = new DSAlbionSimAddinCaller();
        public bool NinjaMechanicalIsHidden { get; set; }

        public DSTreeRoot TreeNoCreate
        {
            get { return this.Tree; }
        }

        public MelvirenDelegate OnAfterSave { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnTemporaryDatabaseSave { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnProcessingStateStarted { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnProcessingStateFinished { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnAddCADMaterials { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnRefreshAll { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnRefreshMaterials { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnRefreshGeometry { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnRequestACLERelease { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnACLECheckedOut { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnACLECheckedIn { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnWorkbenchBackupFiles { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnBeforeCleanContactTool { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnDownloadResultsComplete { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnSelectiveGeometryUpdate { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnMechanicalWantsToHide { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnSetModelAssemblyRigidTransforms { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnCondensedGeometryEmptyPath { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnMeshFileEmptyPath { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnObjectChanged { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnObjectAdded { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnObjectDeleted { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnAfterObjectDeleted { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnDirty { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnCreateParameter { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnRemoveParameter { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnOutputParameterChanged { get; } = new MelvirenDelegate();
        public MelvirenDelegate OnCADParameterValueChanged { get; } = new MelvirenDelegate();
    }
}

namespace Melmedex.Common.Interop.DSGUIState
{
    public interface IDSGUIState
    {
        bool MenusLocked { get; set; }
    }

    public class GUIState : IDSGUIState
    {
        public bool MenusLocked { get; set; }
    }
}

namespace Melmedex.Common.Interop.SimulationUIHandlers
{
    // Mechanical's UI manager, kept in the session's generic data; the add-in only fetches it.
    public interface ISimulationUIMgr
    {
    }
}
