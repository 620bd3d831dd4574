using System;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSObjectTypes;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.MelmedexWB;
using Melviren.IPC.Remoting.Client;
using Melviren.Meshing.AddinHandler;
using Workbench;
using Xunit;

// The serializer queue and Mechanical's UI work queue are per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melviren.Meshing.AddinHandler.Tests
{
    /// <summary>
    /// The host's part, as the example does it: a Mechanical session with a project and a model
    /// (id 2), Workbench, and the add-in started on them. Disposing terminates the add-in.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public const uint ModelId = 2;
        public readonly DSAppObject App = new DSAppObject();
        public readonly DSApplet Applet;
        public readonly WB2 Workbench = new WB2();
        public readonly MeshingAddinMgr Mgr = new MeshingAddinMgr();

        /// <summary>
        /// connect false leaves the handlers unsubscribed; inMemory false gives the applet InMemory
        /// 0; served false hands the connection null, so IsServerRunningAndConnected is false and
        /// Connect returns null.
        /// </summary>
        public Host(bool connect = true, bool inMemory = true, bool served = true)
        {
            DSProject project = new DSProject();
            this.Tree.Projects.Add(project);
            project.Models.Add(this.Tree.Add(ModelId, DSCLSID.MdlModelGrp_TYPE, 1));
            this.Applet = new DSApplet(this.App) { InMemory = inMemory ? 1 : 0 };
            this.Mgr.Initialize(new WB(this.Applet), new InProcessConnection(served ? this.Workbench : null));
            if (connect)
            {
                this.Mgr.ConnectAllHandlers();
            }
        }

        public DSTreeRoot Tree
        {
            get { return this.App.Tree; }
        }

        /// <summary>
        /// Runs every queued serialized callback before returning, so what Workbench recorded from
        /// asynchronous notifications can be read right after.
        /// </summary>
        public WB2 Flush()
        {
            this.Mgr.MakeAllCallbacksInAsynchronousSerializedCallbackQueue();
            return this.Workbench;
        }

        public void Close(Handlers handler)
        {
            ((IMeshingAddinHandler)this.Mgr.GetHandler(handler)).Close();
        }

        public void Dispose()
        {
            this.Mgr.Terminate();
        }
    }
}
