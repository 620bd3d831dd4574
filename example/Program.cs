// The host's part: a stand-in Mechanical session and Workbench, the add-in started on them as the
// host starts it, a few events as a user's work would fire them, and what Workbench then holds.
using System;
using Melmedex.Common.Interop.DSObjects;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSObjectTypes;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.MelmedexWB;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melviren.IPC.Remoting.Client;
using Melviren.Meshing.AddinHandler;
using Workbench;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Builds a Mechanical tree and a Workbench, links them through the add-in manager, fires
        /// events in three batches, prints what Workbench then holds and always returns 0.
        /// </summary>
        public static int Main()
        {
            // Mechanical: the DS applet in memory, a project with a model and its geometry.
            DSAppObject app = new DSAppObject();
            DSTreeRoot tree = app.Tree;
            DSProject project = new DSProject();
            tree.Projects.Add(project);
            // The model group gets id 2. The assembly (id 3) and the mesh control (id 4) below
            // both pass 2 as their last argument.
            project.Models.Add(tree.Add(2, DSCLSID.MdlModelGrp_TYPE, 1));
            tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, 2);
            DSObject meshControl = tree.Add(4, DSCLSID.MESH_CONTROL_TYPE, 2);
            WB wb = new WB(new DSApplet(app));

            // Workbench and its connection.
            WB2 workbench = new WB2();
            MeshingAddinMgr addinMgr = new MeshingAddinMgr();
            // The connection wraps the same workbench object whose StopEnabled, Messages,
            // CellStates, Parameters and Notifications are read further down.
            addinMgr.Initialize(wb, new InProcessConnection(workbench));
            addinMgr.ConnectAllHandlers();

            tree.MessageDatabase.AddMessageString("Geometry attached.");

            app.OnProcessingStateStarted.Fire(app, null);
            // Called after each batch of fired events and before any Workbench value is printed.
            addinMgr.MakeAllCallbacksInAsynchronousSerializedCallbackQueue();
            Console.WriteLine("Mesh run started; Stop enabled: " + workbench.StopEnabled);

            // Id 3 is the assembly added above. It is registered with the state engine before its
            // Geometry cell state is set and the update event is fired.
            tree.StateEngineObject.Objects.Add(3);
            tree.StateEngineObject.SetCellState(WB2_CellType.Geometry, 3, CellState.kCacheInvalid);
            tree.StateEngineObject.OnStateEngineUpdate.Fire(tree.StateEngineObject, null);
            app.OnProcessingStateFinished.Fire(app, null);
            addinMgr.MakeAllCallbacksInAsynchronousSerializedCallbackQueue();
            Console.WriteLine("Mesh run finished; Stop enabled: " + workbench.StopEnabled);

            app.OnObjectChanged.Fire(meshControl, new MelvirenPropertyChangeEventArgs { DispID = 7 });
            // FolderDSId 4 is the id of the mesh control added above, and ExpressionID 11 is
            // passed as is.
            app.OnCreateParameter.Fire(app, new MelvirenParameterEventArgs
            {
                ParamId = 1, Name = "Element Size", Value = "2", UnitString = "mm", QuantityName = "Length",
                Expression = "2 [mm]", ExpressionID = 11, UnitSystemName = "Metric (mm, kg, N, s)", FolderDSId = 4
            });
            app.OnDirty.Fire(app, null);
            app.AlbionSimAddinCaller.OnFileSaveProject.Fire(app, null);
            // Called once after the four events above, not after each one.
            addinMgr.MakeAllCallbacksInAsynchronousSerializedCallbackQueue();

            Console.WriteLine("Workbench holds:");
            foreach (string message in workbench.Messages)
            {
                Console.WriteLine("  message  " + message);
            }
            foreach (CellStateUpdate cell in workbench.CellStates)
            {
                Console.WriteLine("  cell     object " + cell.ObjectId + " " + cell.CellType + ": " + cell.State
                    + (cell.ConsideredChildrenClsid != null ? ", from class " + (DSCLSID)cell.ConsideredChildrenClsid[0] : ""));
            }
            foreach (Melviren.Meshing.RemoteItf.CreateParameterArgs parameter in workbench.Parameters.Values)
            {
                Console.WriteLine("  param    P" + parameter.id + " " + parameter.Name + " = " + parameter.Expression
                    + " (" + parameter.QuantityName + ", " + parameter.access + ")");
            }
            // An empty Notifications list prints nothing after the label.
            Console.WriteLine("  notified " + string.Join(", ", workbench.Notifications));

            // The exit notice comes before Terminate.
            addinMgr.IndicateNormalWB2Exit();
            addinMgr.Terminate();
            return 0;
        }
    }
}
