/*
 * Bridges native application callbacks into managed handler methods and hands recent solver
 * messages to SendMessageToWB2. The constructor registers the handler with MeshingAddinMgr and
 * wraps each handler method in a Cdecl delegate. Initialize turns each delegate into a function
 * pointer and adds it to the matching native event on the DSApplet application object, and Close
 * removes those same pointers. Connect separately obtains the remote ISimulationEventHandlers
 * proxy through the manager's client-to-server connection. Two paths forward messages: one per
 * added message and one sweep when processing finishes. Both share one timestamp, so a message
 * passes only if it is newer than the last one sent and no more than five minutes old.
 */
namespace Melviren.Meshing.AddinHandler
{
    using System;
    using Melviren.Meshing.RemoteItf;
    using System.Diagnostics;
    using System.Globalization;

    using Melmedex.Common.Interop.DSObjectsAuto;
    using Melmedex.Common.Interop.DSWBApplet;
    using Melmedex.Common.Interop.MelvirenCoreObjects;
    using Melmedex.Common.Interop.MelmedexWB;

    /// <summary>
    /// Keys under which handlers register with MeshingAddinMgr.RegisterHandler; this class
    /// registers itself under SimulationApplicationEventHandler (3).
    /// </summary>
    public enum Handlers
    {
        SimulationEngineEventHander = 1,
        SimulationParameterEventHandler = 2,
        SimulationApplicationEventHandler = 3
    }

    public delegate void AsyncDelegateForStateEvents(object sender, EventArgs args);
    /// <summary>
    /// The interface methods are from Melmedex.Common.Interop.MelvirenCoreObjects.IMelvirenDelegate
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate int MelvirenDelegateFunc([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object sender,
                                        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object args);

    public partial class MeshingApplicationEventsHandler : IMeshingAddinHandler
    {
        private const string handlerName = "SimulationApplicationEventsHandler";
        /// <summary>
        /// Source of WB and ClientToServerConnection; set in the constructor and required by
        /// Initialize and Connect.
        /// </summary>
        private MeshingAddinMgr simulationAddinMgr = null;
        /// <summary>
        /// Each callback has a delegate field and a pointer field. GetFunctionPointerForDelegate
        /// does not keep the delegate alive, so holding it in a field ties its lifetime to this
        /// handler while native code holds the pointer. The pointer is kept so Close can pass the
        /// identical value to RemoveCFncPtr.
        /// </summary>
        private MelvirenDelegateFunc onTemporaryDatabaseSaveDelegate = null;
        private IntPtr onTemporaryDatabaseSavePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onAfterSaveDelegate = null;
        private IntPtr onAfterSavePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onProcessingStateFinishedDelegate = null;
        private IntPtr onProcessingStateFinishedPtr = IntPtr.Zero;

        private MelvirenDelegateFunc onAddCADMaterialsDelegate = null;
        private IntPtr onAddCADMaterialsPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onFileSaveProjectDelegate = null;
        private IntPtr onFileSaveProjectPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onAddMessageToDatabaseDelegate = null;
        private IntPtr onAddMessageToDatabasePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onRefreshAllDelegate;
        private IntPtr onRefreshAllPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onRefreshMaterialsDelegate;
        private IntPtr onRefreshMaterialsPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onRefreshGeometryDelegate;
        private IntPtr onRefreshGeometryPtr = IntPtr.Zero;
        private IntPtr onRefreshExternalLoadPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onSolveDelegate;
        private IntPtr onSolvePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onObjectChangedDelegate;
        private IntPtr onObjectChangedPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onRequestACLEReleaseDelegate;
        private IntPtr onRequestACLEReleasePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onACLECheckedOutDelegate;
        private IntPtr onACLECheckedOutPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onACLECheckedInDelegate;
        private IntPtr onACLECheckedInPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onWorkbenchBackupFilesDelegate;
        private IntPtr onWorkbenchBackupFilesPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onBeforeCleanContactToolDelegate;
        private IntPtr onBeforeCleanContactToolPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onUpdateMeshCellDelegate;
        private IntPtr onUpdateMeshCellPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onDownloadResultsCompleteDelegate;
        private IntPtr onDownloadResultsCompletePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onProcessingStateStartedDelegate;
        private IntPtr onProcessingStateStartedPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onSelectiveGeometryUpdateDelegate;
        private IntPtr onSelectiveGeometryUpdatePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onMeshingWantsToHideDelegate;
        private IntPtr onMeshingWantsToHidePtr = IntPtr.Zero;
        private MelvirenDelegateFunc onMeshAssemblyUpdateRigidTransformsDelegate;
        private IntPtr onMeshAssemblyUpdateRigidTransformsPtr = IntPtr.Zero;

        private MelvirenDelegateFunc onCondensedGeometryEmptyPathDelegate;
        private IntPtr onCondensedGeometryEmptyPathPtr = IntPtr.Zero;
        private MelvirenDelegateFunc onMeshFileEmptyPathDelegate;
        private IntPtr onMeshFileEmptyPathPtr = IntPtr.Zero;

        /// <summary>
        /// Set at the end of Close, even after a logged exception, so later Close or Terminate
        /// calls return at once; not set when Close returns early because the applet or application
        /// object is unavailable.
        /// </summary>
        private bool closed = false;

        private ISimulationEventHandlers simulationEventHandler;

        /// <summary>
        /// Timestamp of the last message passed to SendMessageToWB2. DateTime.MinValue means none
        /// yet; after that, ShouldSendMessageToWB2 only accepts strictly later timestamps.
        /// </summary>
        private DateTime lastMessageSentToWB2TimeStamp = DateTime.MinValue;

        /// <summary>
        /// Cached from the manager in Initialize; Close and the processing-finished sweep use it to
        /// find the DSApplet again.
        /// </summary>
        Melmedex.Common.Interop.MelmedexWB.IWB wb = null;
        /// <summary>
        /// Native application object that exposes the events; Close and
        /// UpdateMessagesOnProcessingStateFinished look it up again instead of relying on this
        /// cached value.
        /// </summary>
        Melmedex.Common.Interop.DSWBApplet.IDSAppObject dsAppObject = null;


        /// <summary>
        /// Registers this instance with the manager and builds every callback delegate, but touches
        /// no native event; that happens in Initialize. Using += on a null delegate field simply
        /// assigns the new delegate.
        /// </summary>
        public MeshingApplicationEventsHandler(MeshingAddinMgr mgr)
        {
            mgr.RegisterHandler(Handlers.SimulationApplicationEventHandler, this);
            this.simulationAddinMgr = mgr;
            this.lastMessageSentToWB2TimeStamp = DateTime.MinValue;
            this.onTemporaryDatabaseSaveDelegate += new MelvirenDelegateFunc(OnTemporaryDatabaseSave);
            this.onAfterSaveDelegate += new MelvirenDelegateFunc(OnAfterSave);
            this.onProcessingStateFinishedDelegate += new MelvirenDelegateFunc(UpdateMessagesOnProcessingStateFinished);

            this.onAddCADMaterialsDelegate += new MelvirenDelegateFunc(OnAddCADMaterials);
            this.onFileSaveProjectDelegate += new MelvirenDelegateFunc(OnFileSaveProject);
            this.onAddMessageToDatabaseDelegate += new MelvirenDelegateFunc(OnAddMessageToDatabase);
            this.onRefreshAllDelegate += new MelvirenDelegateFunc(OnRefreshAll);
            this.onRefreshMaterialsDelegate += new MelvirenDelegateFunc(OnRefreshMaterials);
            this.onRefreshGeometryDelegate += new MelvirenDelegateFunc(OnRefreshGeometry);

            this.onSolveDelegate += new MelvirenDelegateFunc(OnSolve);
            this.onObjectChangedDelegate += new MelvirenDelegateFunc(OnObjectChanged);
            this.onRequestACLEReleaseDelegate += new MelvirenDelegateFunc(OnRequestACLERelease);
            this.onACLECheckedOutDelegate += new MelvirenDelegateFunc(OnACLECheckedOut);
            this.onACLECheckedInDelegate += new MelvirenDelegateFunc(OnACLECheckedIn);

            this.onWorkbenchBackupFilesDelegate += new MelvirenDelegateFunc(OnWorkbenchBackupFiles);
            this.onBeforeCleanContactToolDelegate += new MelvirenDelegateFunc(OnBeforeCleanContactTool);
            this.onUpdateMeshCellDelegate += new MelvirenDelegateFunc(OnUpdateMeshCell);
            this.onDownloadResultsCompleteDelegate += new MelvirenDelegateFunc(OnDownloadResultsComplete);
            this.onProcessingStateStartedDelegate += new MelvirenDelegateFunc(OnProcessingStateStarted);
            this.onSelectiveGeometryUpdateDelegate += new MelvirenDelegateFunc(OnSelectiveGeometryUpdate);
            this.onMeshingWantsToHideDelegate += new MelvirenDelegateFunc(OnMeshingWantsToHide);
            this.onMeshAssemblyUpdateRigidTransformsDelegate += new MelvirenDelegateFunc(OnMeshAssemblyUpdateRigidTransforms);

            this.onCondensedGeometryEmptyPathDelegate += new MelvirenDelegateFunc(OnCondensedGeometryEmptyPath);
            this.onMeshFileEmptyPathDelegate += new MelvirenDelegateFunc(OnMeshFileEmptyPath);
        }

        /// <summary>
        /// Hooks every callback into the native application. Returns false without registering
        /// anything when the DSApplet is not in memory or its App is not an IDSAppObject, and false
        /// when any registration throws; nothing here removes the registrations already added
        /// before the exception.
        /// </summary>
        public bool Initialize()
        {
            // Clears the flag so a Close after this Initialize will run its removal steps again.
            this.closed = false;
            
            wb = simulationAddinMgr.WB;
            Melmedex.Common.Interop.MelmedexWB.IApplet dsApplet = wb.AppletList.get_WBApplet("DSApplet");
            // An InMemory value of 0 is treated as no application object being available to hook.
            if (dsApplet.InMemory == 0)
                return false;
            Melmedex.Common.Interop.MelmedexWB.IWBApplet appWBApplet = dsApplet.Applet;
            dsAppObject = appWBApplet.App as Melmedex.Common.Interop.DSWBApplet.IDSAppObject;

            if (dsAppObject == null)
                return false;

            try
            {
                // Each pair converts a stored delegate to a native function pointer, keeps the
                // pointer in its field, and adds it to one native event through
                // INoMarshalMelvirenDelegate.AddCFncPtr. Converting from the field rather than a
                // temporary keeps the delegate reachable for as long as the pointer is registered.
                this.onAfterSavePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onAfterSaveDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnAfterSave).AddCFncPtr(onAfterSavePtr);

                this.onTemporaryDatabaseSavePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onTemporaryDatabaseSaveDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnTemporaryDatabaseSave).AddCFncPtr(onTemporaryDatabaseSavePtr);

                this.onProcessingStateFinishedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onProcessingStateFinishedDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnProcessingStateFinished).AddCFncPtr(onProcessingStateFinishedPtr);

                this.onAddCADMaterialsPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onAddCADMaterialsDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnAddCADMaterials).AddCFncPtr(onAddCADMaterialsPtr);

                // OnFileSaveProject, OnUpdateMeshCell and OnSolve are events of the
                // AlbionSimAddinCaller sub-object rather than of the application object itself;
                // Close reaches them by the same path.
                this.onFileSaveProjectPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onFileSaveProjectDelegate);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnFileSaveProject).AddCFncPtr(onFileSaveProjectPtr);

                this.onUpdateMeshCellPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onUpdateMeshCellDelegate);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnUpdateMeshCell).AddCFncPtr(onUpdateMeshCellPtr);

                // The message callback is attached to the message database reached through the
                // tree root, not to the application object.
                this.onAddMessageToDatabasePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onAddMessageToDatabaseDelegate);
                ((INoMarshalMelvirenDelegate)((IDSMessageDatabase)((IDSTreeRootAuto)dsAppObject.Tree).MessageDatabase).OnAddMessageToDatabase).AddCFncPtr(onAddMessageToDatabasePtr);

                this.onRefreshAllPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onRefreshAllDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshAll).AddCFncPtr(onRefreshAllPtr);

                this.onRefreshMaterialsPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onRefreshMaterialsDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshMaterials).AddCFncPtr(onRefreshMaterialsPtr);

                this.onRefreshGeometryPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onRefreshGeometryDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshGeometry).AddCFncPtr(onRefreshGeometryPtr);

                this.onSolvePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onSolveDelegate);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnSolve).AddCFncPtr(onSolvePtr);

                this.onObjectChangedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onObjectChangedDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnObjectChanged).AddCFncPtr(onObjectChangedPtr);

                this.onRequestACLEReleasePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onRequestACLEReleaseDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRequestACLERelease).AddCFncPtr(onRequestACLEReleasePtr);

                this.onACLECheckedOutPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onACLECheckedOutDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnACLECheckedOut).AddCFncPtr(onACLECheckedOutPtr);

                this.onACLECheckedInPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onACLECheckedInDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnACLECheckedIn).AddCFncPtr(onACLECheckedInPtr);

                this.onWorkbenchBackupFilesPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onWorkbenchBackupFilesDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnWorkbenchBackupFiles).AddCFncPtr(onWorkbenchBackupFilesPtr);

                this.onBeforeCleanContactToolPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onBeforeCleanContactToolDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnBeforeCleanContactTool).AddCFncPtr(onBeforeCleanContactToolPtr);

                this.onDownloadResultsCompletePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onDownloadResultsCompleteDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnDownloadResultsComplete).AddCFncPtr(onDownloadResultsCompletePtr);

                this.onProcessingStateStartedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onProcessingStateStartedDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnProcessingStateStarted).AddCFncPtr(onProcessingStateStartedPtr);

                this.onSelectiveGeometryUpdatePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onSelectiveGeometryUpdateDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnSelectiveGeometryUpdate).AddCFncPtr(onSelectiveGeometryUpdatePtr);

                // The native events OnMechanicalWantsToHide and OnSetModelAssemblyRigidTransforms
                // drive the OnMeshingWantsToHide and OnMeshAssemblyUpdateRigidTransforms handlers
                // respectively.
                this.onMeshingWantsToHidePtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onMeshingWantsToHideDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnMechanicalWantsToHide).AddCFncPtr(onMeshingWantsToHidePtr);

                this.onMeshAssemblyUpdateRigidTransformsPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onMeshAssemblyUpdateRigidTransformsDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnSetModelAssemblyRigidTransforms).AddCFncPtr(this.onMeshAssemblyUpdateRigidTransformsPtr);

                this.onCondensedGeometryEmptyPathPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onCondensedGeometryEmptyPathDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnCondensedGeometryEmptyPath).AddCFncPtr(this.onCondensedGeometryEmptyPathPtr);

                this.onMeshFileEmptyPathPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.onMeshFileEmptyPathDelegate);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnMeshFileEmptyPath).AddCFncPtr(this.onMeshFileEmptyPathPtr);
            }
            catch (Exception e)
            {
                // The failure is only written to an attached debugger's log; the caller learns of
                // it through the false result.
                Debugger.Log(0, "Error", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Obtains the remote ISimulationEventHandlers proxy. Throws InvalidOperationException when
        /// the connection returns null or an object of another type, because the as-cast then
        /// yields null.
        /// </summary>
        public void Connect()
        {
            this.simulationEventHandler = ((Melviren.IPC.Remoting.Common.IConnection)this.simulationAddinMgr.ClientToServerConnection).Connect(typeof(ISimulationEventHandlers)) as ISimulationEventHandlers;
            if (this.simulationEventHandler == null)
            {
                throw new InvalidOperationException("Unable to connect SimulationApplicationEventsHandler from Mechanical to Workbench.");
            }
        }

        /// <summary>
        /// Removes every pointer Initialize added, reaching each event by the same path used to add
        /// it. The applet and application object are looked up again rather than taken from
        /// Initialize's cache. Any exception, including the one raised when Initialize never ran
        /// and wb is still null, is logged and the handler is still marked closed.
        /// </summary>
        public void Close()
        {
            try
            {
                if (closed)
                    return;

                Melmedex.Common.Interop.MelmedexWB.IApplet dsApplet = wb.AppletList.get_WBApplet("DSApplet");
                if (dsApplet.InMemory == 0)
                    return;
                Melmedex.Common.Interop.MelmedexWB.IWBApplet appWBApplet = dsApplet.Applet;
                dsAppObject = appWBApplet.App as Melmedex.Common.Interop.DSWBApplet.IDSAppObject;
                if (dsAppObject == null)
                    return;

                ((INoMarshalMelvirenDelegate)dsAppObject.OnAfterSave).RemoveCFncPtr(onAfterSavePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnTemporaryDatabaseSave).RemoveCFncPtr(onTemporaryDatabaseSavePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnProcessingStateFinished).RemoveCFncPtr(onProcessingStateFinishedPtr);

                ((INoMarshalMelvirenDelegate)dsAppObject.OnAddCADMaterials).RemoveCFncPtr(onAddCADMaterialsPtr);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnFileSaveProject).RemoveCFncPtr(onFileSaveProjectPtr);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnUpdateMeshCell).RemoveCFncPtr(onUpdateMeshCellPtr);
                ((INoMarshalMelvirenDelegate)((IDSMessageDatabase)((IDSTreeRootAuto)dsAppObject.Tree).MessageDatabase).OnAddMessageToDatabase).RemoveCFncPtr(onAddMessageToDatabasePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshAll).RemoveCFncPtr(onRefreshAllPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshMaterials).RemoveCFncPtr(onRefreshMaterialsPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRefreshGeometry).RemoveCFncPtr(onRefreshGeometryPtr);
                ((INoMarshalMelvirenDelegate)((IDSAlbionSimAddinCaller)dsAppObject.AlbionSimAddinCaller).OnSolve).RemoveCFncPtr(onSolvePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnObjectChanged).RemoveCFncPtr(onObjectChangedPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnRequestACLERelease).RemoveCFncPtr(onRequestACLEReleasePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnACLECheckedOut).RemoveCFncPtr(onACLECheckedOutPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnACLECheckedIn).RemoveCFncPtr(onACLECheckedInPtr);

                ((INoMarshalMelvirenDelegate)dsAppObject.OnWorkbenchBackupFiles).RemoveCFncPtr(onWorkbenchBackupFilesPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnBeforeCleanContactTool).RemoveCFncPtr(onBeforeCleanContactToolPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnDownloadResultsComplete).RemoveCFncPtr(onDownloadResultsCompletePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnProcessingStateStarted).RemoveCFncPtr(onProcessingStateStartedPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnSelectiveGeometryUpdate).RemoveCFncPtr(onSelectiveGeometryUpdatePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnMechanicalWantsToHide).RemoveCFncPtr(onMeshingWantsToHidePtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnSetModelAssemblyRigidTransforms).RemoveCFncPtr(onMeshAssemblyUpdateRigidTransformsPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnCondensedGeometryEmptyPath).RemoveCFncPtr(this.onCondensedGeometryEmptyPathPtr);
                ((INoMarshalMelvirenDelegate)dsAppObject.OnMeshFileEmptyPath).RemoveCFncPtr(this.onMeshFileEmptyPathPtr);
            }
            catch (Exception e)
            {
                Debugger.Log(0, "Error", e.ToString());
            }
            closed = true;
        }

        /// <summary>
        /// Teardown is identical to Close, so Terminate after a completed Close returns at once
        /// because closed is already set.
        /// </summary>
        public void Terminate()
        {
            this.Close();
        }

        public string Name
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public Type Type
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Registered in Initialize so the native after-save event has a target; it does no work
        /// and returns 0.
        /// </summary>
        public int OnAfterSave(object sender, object args)
        {
            return 0;
        }

        /// <summary>
        /// Target for the AlbionSimAddinCaller solve event; it does no work and returns 0.
        /// </summary>
        public int OnSolve(object sender, object args)
        {
            return 0;
        }

        /// <summary>
        /// Handles one message passed in by the message database callback. Null args are ignored.
        /// If args is not an IDSMessage the as-cast gives null, reading TimeStamp throws inside the
        /// try, and the message is dropped. Always returns 0.
        /// </summary>
        public int OnAddMessageToDatabase(object sender, object args)
        {
            if (args != null)
            {
                IDSMessage message = args as IDSMessage;
                DateTime messageTimeStamp = DateTime.MinValue;

                try
                {
                    // Parsed with en-US rules, so month comes before day; a string that does not
                    // parse drops the message without sending.
                    messageTimeStamp = DateTime.Parse(message.TimeStamp, CultureInfo.GetCultureInfo("en-US"));
                }
                catch (Exception)
                {
                    return 0;
                }
                // Same filter the processing-finished sweep uses, so a timestamp already forwarded
                // by either path is not forwarded again by the other.
                if (ShouldSendMessageToWB2(messageTimeStamp))
                {
                    SendMessageToWB2(message);
                    // Recorded only after sending, so the next message must be strictly newer than
                    // this one to go out.
                    this.lastMessageSentToWB2TimeStamp = messageTimeStamp;
                }
            }
            return 0;
        }

        /// <summary>
        /// Called when native processing starts; turns on the stoppable operation that
        /// UpdateMessagesOnProcessingStateFinished turns off again when processing finishes.
        /// </summary>
        public int OnProcessingStateStarted(object sender, object args)
        {
            // enable stoppability
            OnEnableStoppableOperation(sender, args);
            return 0;
        }

        /// <summary>
        /// Sweeps the whole message database when processing finishes and sends each message
        /// ShouldSendMessageToWB2 accepts. Because lastMessageSentToWB2TimeStamp advances after
        /// each send and later messages must be strictly newer, index order matters: with messages
        /// stamped 10:01, 10:03, 10:02 in that order, the first two are sent and 10:02 is skipped.
        /// </summary>
        public int UpdateMessagesOnProcessingStateFinished(object sender, object args)
        {
            // Repeats Initialize's applet checks; when either fails the method returns before the
            // stoppable operation is disabled.
            Melmedex.Common.Interop.MelmedexWB.IApplet dsApplet = wb.AppletList.get_WBApplet("DSApplet");
            if (dsApplet.InMemory == 0)
                return 0;
            Melmedex.Common.Interop.MelmedexWB.IWBApplet appWBApplet = dsApplet.Applet;
            dsAppObject = appWBApplet.App as Melmedex.Common.Interop.DSWBApplet.IDSAppObject;
            if (dsAppObject == null)
                return 0;

            IDSMessageDatabase messageDatabase = (dsAppObject.Tree as IDSTreeRootAuto).MessageDatabase as IDSMessageDatabase;
            // The count is read once, so messages added while the loop runs are not visited in
            // this sweep.
            int numMessages = messageDatabase.NumMessages;

            for (int i = 0; i < numMessages; ++i)
            {
                IDSMessage message = messageDatabase.GetMessage(i) as IDSMessage;
                DateTime messageTimeStamp = DateTime.MinValue;

                try
                {
                    messageTimeStamp = DateTime.Parse(message.TimeStamp, CultureInfo.GetCultureInfo("en-US"));
                }
                catch (Exception)
                {
                    // An unparsable timestamp, or an entry that is not an IDSMessage (whose null
                    // reference throws inside the try), skips only that message.
                    continue;
                }
                if (ShouldSendMessageToWB2(messageTimeStamp))
                {
                    SendMessageToWB2(message);
                    this.lastMessageSentToWB2TimeStamp = messageTimeStamp;
                }
            }
            // disable stoppability
            OnDisableStoppableOperation(sender, args);
            return 0;
        }

        public int OnObjectChanged(object sender, object args)
        {
            return 0;
        }

        /// <summary>
        /// Accepts a message when nothing was sent yet or it is strictly newer than the last one
        /// sent, it is not later than the current local time, and it is at most five minutes old.
        /// Example with now at 12:00 and last sent at 11:57: 11:58 passes, 11:57 fails as not
        /// newer, 12:01 fails as in the future, and a first-ever message at 11:54 fails as too old.
        /// </summary>
        private bool ShouldSendMessageToWB2(DateTime curMessageTimeStamp)
        {
            if (this.lastMessageSentToWB2TimeStamp == DateTime.MinValue ||     // never sent before
                this.lastMessageSentToWB2TimeStamp < curMessageTimeStamp)      // have not send this one before
            {
                if (curMessageTimeStamp <= DateTime.Now) // check the time stamp is not in the future
                {
                    return RecentMessage(curMessageTimeStamp);
                }
            }
            return false;
        }

        /// <summary>
        /// The boundary is inclusive: a message stamped exactly five minutes before now still
        /// counts as recent. The current time is read again here, separately from the future check
        /// in the caller.
        /// </summary>
        private bool RecentMessage(DateTime messageTimeStamp)
        {
            return messageTimeStamp >= (DateTime.Now - new TimeSpan(0, 5, 0)); // in past five minutes
        }
    }
}
