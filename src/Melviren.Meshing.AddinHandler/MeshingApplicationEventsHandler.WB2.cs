/*
 * Forwards the host application's events to Workbench's ISimulationEventHandlers instead of
 * calling it from inside the event. Each public handler wraps one interface call in a lambda and
 * passes it to NotifyWB2. NotifyWB2 reads the connected handler field once and hands a delegate to
 * simulationAddinMgr's ExecuteAsynchronousSerializedCallback. The handlers ignore sender and args,
 * so only the fact that an event fired reaches WB2. They return 0 whether or not anything was
 * queued, and a notification made while no handler is connected is dropped, not kept for later.
 */
namespace Melviren.Meshing.AddinHandler
{
    using System;
    using Melviren.Meshing.RemoteItf;

    using Melmedex.Common.Interop.DSObjectsAuto;

    public partial class MeshingApplicationEventsHandler
    {
        #region Notifying WB2

        /// <summary>
        /// Queue a call to WB2 on the serialized callback queue; nothing is sent while not connected.
        /// </summary>
        private int NotifyWB2(Action<ISimulationEventHandlers> notify)
        {
            // The field is copied into a local so the null check and the queued delegate see the
            // same handler; if the field is cleared or replaced after this line, the queued call
            // still goes to the handler read here.
            ISimulationEventHandlers wb2 = this.simulationEventHandler;
            if (wb2 != null)
            {
                // Only the anonymous delegate is passed on, and notify is not called here; what
                // WB2 receives depends on when the queue runs that delegate.
                this.simulationAddinMgr.ExecuteAsynchronousSerializedCallback(
                    delegate { notify(wb2); }, null, null);
            }
            // The result is 0 in both branches, so a caller cannot tell a queued notification from
            // one dropped because no handler was connected.
            return 0;
        }

        private void SendMessageToWB2(IDSMessage message)
        {
            // Text and Kind are read now and captured as strings, so the queued AddMessage does
            // not touch the message object when it runs.
            string text = message.Text;
            string kind = message.Kind;
            // The 0 from NotifyWB2 is discarded; with no handler connected the message is not
            // sent.
            this.NotifyWB2(wb2 => wb2.AddMessage(text, kind));
        }

        /// <summary>
        /// Like every handler below, this one reads neither sender nor args and returns NotifyWB2's
        /// 0.
        /// </summary>
        public int OnEnableStoppableOperation(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnEnableStoppableOperation());
        }

        public int OnDisableStoppableOperation(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnDisableStoppableOperation());
        }

        #endregion

        #region Application event handlers

        public int OnTemporaryDatabaseSave(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnTemporaryDatabaseSave());
        }

        public int OnAddCADMaterials(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnAddCADMaterials());
        }

        public int OnFileSaveProject(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnFileSaveProject());
        }

        public int OnRefreshAll(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnRefreshAll());
        }

        public int OnRefreshMaterials(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnRefreshMaterials());
        }

        public int OnRefreshGeometry(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnRefreshGeometry());
        }

        public int OnRequestACLERelease(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnRequestACLERelease());
        }

        public int OnACLECheckedOut(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnACLECheckedOut());
        }

        public int OnACLECheckedIn(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnACLECheckedIn());
        }

        public int OnWorkbenchBackupFiles(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnWorkbenchBackupFiles());
        }

        public int OnBeforeCleanContactTool(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnBeforeCleanContactTool());
        }

        public int OnUpdateMeshCell(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnUpdateMeshCell());
        }

        public int OnDownloadResultsComplete(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnDownloadResultsComplete());
        }

        public int OnSelectiveGeometryUpdate(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnSelectiveGeometryUpdate());
        }

        public int OnMeshingWantsToHide(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnMeshingWantsToHide());
        }

        public int OnMeshAssemblyUpdateRigidTransforms(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnMeshAssemblyUpdateRigidTransforms());
        }

        public int OnCondensedGeometryEmptyPath(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnCondensedGeometryEmptyPath());
        }

        public int OnMeshFileEmptyPath(object sender, object args)
        {
            return this.NotifyWB2(wb2 => wb2.OnMeshFileEmptyPath());
        }

        #endregion
    }
}
