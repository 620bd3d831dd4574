/*
 * Drives the add-in's state engine, property-change, delete, add and dirty handlers through a Host
 * test double and checks which cell-state updates and notifications reach the workbench. Each test
 * builds an object tree under Host.ModelId, fires host events in a set order through the helpers,
 * then reads what was queued with host.Flush(). Expected strings write the model cell as id 2, the
 * id that SetCellState on Host.ModelId produces in the after-delete test. Order matters, because
 * several handlers remember earlier events, such as an identical second update being suppressed.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Common.Interop.DSObjects;
using Melmedex.Common.Interop.DSObjectTypes;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Workbench;
using Xunit;

namespace Melviren.Meshing.AddinHandler.Tests
{
    public class StateEngineEventsHandlerTests
    {
        /// <summary>
        /// Replaces the state engine's object list with the given ids and fires its update event;
        /// the Clear keeps ids from an earlier call from being handled again.
        /// </summary>
        private static void Update(Host host, params uint[] objects)
        {
            StateEngineObject stateEngine = host.Tree.StateEngineObject;
            stateEngine.Objects.Clear();
            stateEngine.Objects.AddRange(objects);
            stateEngine.OnStateEngineUpdate.Fire(stateEngine, null);
        }

        private static void ChangeProperty(Host host, DSObject changed)
        {
            // Fires a property change with DispID 7, which the tests expect back in
            // ConsideredDispid; a change fired with DispID 99 sends nothing.
            host.App.OnObjectChanged.Fire(changed, new MelvirenPropertyChangeEventArgs { DispID = 7 });
        }

        private static void AfterDeleted(Host host, DSCLSID clsid)
        {
            // The after-delete event carries only the deleted type's class id, cast to uint, and
            // no object.
            host.App.OnAfterObjectDeleted.Fire(host.App, new MelvirenObjectChangedEventArgs { ObjectCLSID = (uint)clsid });
        }

        private static string[] Sent(Host host)
        {
            // Flushes queued cell updates and formats each as "id state", e.g. "3 kCacheInvalid",
            // so a whole sequence is compared in one assertion.
            return host.Flush().CellStates.Select(cell => cell.ObjectId + " " + cell.State).ToArray();
        }

        /// <summary>
        /// The reported cell depends on the type of object 5: an assembly is its own cell (5), a
        /// body group reports its parent 4, and an entity selection reports the grandparent 3.
        /// </summary>
        [Theory]
        [InlineData(DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, 5u)]
        [InlineData(DSCLSID.BODYGROUP_TYPE, 4u)]
        [InlineData(DSCLSID.com_melmedex_entity_selection, 3u)]
        public void StateEngineUpdateSendsTheStateOfTheObjectsCell(DSCLSID clsid, uint cellObjectId)
        {
            using (Host host = new Host())
            {
                host.Tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, Host.ModelId);
                host.Tree.Add(4, DSCLSID.CONNECTION_GROUP_TYPE, 3);
                host.Tree.Add(5, clsid, 4);
                host.Tree.Add(6, DSCLSID.GADM_DDOM_PREPPG_TYPE, Host.ModelId);
                host.Tree.StateEngineObject.SetCellState(WB2_CellType.Geometry, cellObjectId, CellState.kCacheInvalid);

                // Both ids are handled, but only object 5 yields an update; the prep object 6
                // sends nothing.
                Update(host, 6, 5);

                CellStateUpdate sent = Assert.Single(host.Flush().CellStates);
                Assert.Equal(cellObjectId, sent.ObjectId);
                Assert.Equal(CellState.kCacheInvalid, sent.State);
            }
        }

        [Fact]
        public void CellStateIsSentWhenChangedOrOnPrototypeChangeOnly()
        {
            using (Host host = new Host())
            {
                DSObject model = (DSObject)host.Tree.GetObject(Host.ModelId);
                DSObject meshControl = host.Tree.Add(4, DSCLSID.MESH_CONTROL_TYPE, Host.ModelId);
                host.Tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, Host.ModelId);
                host.Tree.StateEngineObject.SetCellState(WB2_CellType.Geometry, 3, CellState.kCacheInvalid);

                // The first update sends "3 kCacheInvalid"; the identical second update sends
                // nothing because the state did not change.
                Update(host, 3);
                Update(host, 3);
                // The RELTP_PART after-delete sends the model cell's state, clean because it was
                // never set, and makes the next update resend cell 3.
                AfterDeleted(host, DSCLSID.RELTP_PART);
                Update(host, 3);
                // Deleting the model sends nothing by itself, yet the following update resends
                // cell 3 again.
                host.App.OnObjectDeleted.Fire(host.App, model);
                Update(host, 3);
                // Each mesh-control property change sends "2 kCacheInvalid"; repeated changes are
                // not deduplicated.
                ChangeProperty(host, meshControl);
                ChangeProperty(host, meshControl);

                Assert.Equal(new[]
                {
                    "3 kCacheInvalid", "2 kCacheClean", "3 kCacheInvalid", "3 kCacheInvalid",
                    "2 kCacheInvalid", "2 kCacheInvalid"
                }, Sent(host));
            }
        }

        [Fact]
        public void PropertyChangeInvalidatesTheCellItBelongsTo()
        {
            using (Host host = new Host())
            {
                // Changes map to a cell through their parents: mesh control 4, and connection
                // region 10 under group 9, go to model cell 2; edge 6 under geometry prototype 5
                // and vertex 8 under body group 7 go to assembly cell 3. Edge 11 directly under
                // the model sends nothing.
                host.Tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, Host.ModelId);
                host.Tree.Add(5, DSCLSID.GEOPROTO_TYPE, 3);
                host.Tree.Add(7, DSCLSID.BODYGROUP_TYPE, 3);
                host.Tree.Add(9, DSCLSID.CONNECTION_GROUP_TYPE, Host.ModelId);
                DSObject[] changed =
                {
                    host.Tree.Add(4, DSCLSID.MESH_CONTROL_TYPE, Host.ModelId),
                    host.Tree.Add(6, DSCLSID.EDGE_TYPE, 5),
                    host.Tree.Add(8, DSCLSID.VERTEX_TYPE, 7),
                    host.Tree.Add(10, DSCLSID.CONREGION_TYPE, 9),
                    host.Tree.Add(11, DSCLSID.EDGE_TYPE, Host.ModelId)
                };
                foreach (DSObject dsObject in changed)
                {
                    ChangeProperty(host, dsObject);
                }
                // A component change with DispID 99 is filtered out, leaving four updates.
                host.App.OnObjectChanged.Fire(host.Tree.Add(12, DSCLSID.Component_TYPE, Host.ModelId),
                    new MelvirenPropertyChangeEventArgs { DispID = 99 });

                // Single() throws unless each update names exactly one changed child class and one
                // DispID.
                string[] sent = host.Flush().CellStates.Select(cell => cell.ObjectId + " " + cell.State + " "
                    + (DSCLSID)cell.ConsideredChildrenClsid.Single() + " " + cell.ConsideredDispid.Single()
                    + " " + cell.IsProtoTypeChange).ToArray();
                Assert.Equal(new[]
                {
                    "2 kCacheInvalid MESH_CONTROL_TYPE 7 True", "3 kCacheInvalid EDGE_TYPE 7 True",
                    "3 kCacheInvalid VERTEX_TYPE 7 True", "2 kCacheInvalid CONREGION_TYPE 7 True"
                }, sent);
            }
        }

        [Fact]
        public void DeletedObjectInvalidatesTheModelCell()
        {
            using (Host host = new Host())
            {
                // Deleting a component or a mesh control invalidates model cell 2 and records the
                // deleted type; a deleted edge sends nothing.
                host.App.OnObjectDeleted.Fire(host.App, host.Tree.Add(4, DSCLSID.Component_TYPE, Host.ModelId));
                host.App.OnObjectDeleted.Fire(host.App, host.Tree.Add(5, DSCLSID.EDGE_TYPE, Host.ModelId));
                host.App.OnObjectDeleted.Fire(host.App, host.Tree.Add(6, DSCLSID.MESH_CONTROL_TYPE, Host.ModelId));

                List<CellStateUpdate> sent = host.Flush().CellStates;
                Assert.Equal(new[] { "2 kCacheInvalid Component_TYPE", "2 kCacheInvalid MESH_CONTROL_TYPE" },
                    sent.Select(cell => cell.ObjectId + " " + cell.State + " " + (DSCLSID)cell.ConsideredChildrenClsid.Single()));
            }
        }

        [Fact]
        public void AddedGrandchildOfTheModelMarksTheModelCellModified()
        {
            using (Host host = new Host())
            {
                // Additions one, two and three levels below the model produce a single update. It
                // is invalid although no cell state was set, and it is flagged as a prototype
                // change.
                host.App.OnObjectAdded.Fire(host.App, host.Tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, Host.ModelId));
                host.App.OnObjectAdded.Fire(host.App, host.Tree.Add(4, DSCLSID.RELTP_PART, 3));
                host.App.OnObjectAdded.Fire(host.App, host.Tree.Add(5, DSCLSID.EDGE_TYPE, 4));

                CellStateUpdate sent = Assert.Single(host.Flush().CellStates);
                Assert.Equal(Host.ModelId, sent.ObjectId);
                Assert.Equal(CellState.kCacheInvalid, sent.State);
                Assert.True(sent.IsProtoTypeChange);
            }
        }

        [Fact]
        public void AfterPartOrEntitySelectionDeletedTheModelCellStateIsSent()
        {
            using (Host host = new Host())
            {
                // After-delete sends the model cell's state at the time of the event: invalid for
                // RELTP_PART, then clean for the entity selection after the reset. The EDGE_TYPE
                // delete in between sends nothing.
                StateEngineObject stateEngine = host.Tree.StateEngineObject;
                stateEngine.SetCellState(WB2_CellType.Geometry, Host.ModelId, CellState.kCacheInvalid);
                AfterDeleted(host, DSCLSID.RELTP_PART);
                stateEngine.SetCellState(WB2_CellType.Geometry, Host.ModelId, CellState.kCacheClean);
                AfterDeleted(host, DSCLSID.EDGE_TYPE);
                AfterDeleted(host, DSCLSID.com_melmedex_entity_selection);

                Assert.Equal(new[] { "2 kCacheInvalid", "2 kCacheClean" }, Sent(host));
            }
        }

        [Fact]
        public void DirtyTellsWorkbenchOfUnsavedChanges()
        {
            using (Host host = new Host())
            {
                // The dirty event becomes one "OnDirty" notification.
                host.App.OnDirty.Fire(host.App, null);

                Assert.Equal(new[] { "OnDirty" }, host.Flush().Notifications);
            }
        }

        [Fact]
        public void NothingReachesWorkbenchBeforeConnectOrAfterClose()
        {
            // Round 0 fires every event type while disconnected. The handlers are then connected
            // and the handler passed to Close is closed, and round 1 fires the same events again.
            // Neither round may queue a cell update or a workbench notification.
            using (Host host = new Host(connect: false))
            {
                DSObject geometry = host.Tree.Add(3, DSCLSID.GADM_DDOM_ASSEMBLY_TYPE, Host.ModelId);
                DSObject component = host.Tree.Add(4, DSCLSID.Component_TYPE, Host.ModelId);
                DSObject grandchild = host.Tree.Add(5, DSCLSID.RELTP_PART, 3);
                host.Tree.StateEngineObject.SetCellState(WB2_CellType.Geometry, 3, CellState.kCacheInvalid);
                host.Tree.StateEngineObject.SetCellState(WB2_CellType.Geometry, Host.ModelId, CellState.kCacheInvalid);
                for (int round = 0; round < 2; ++round)
                {
                    Update(host, 3);
                    ChangeProperty(host, component);
                    host.App.OnObjectDeleted.Fire(host.App, component);
                    host.App.OnObjectAdded.Fire(host.App, grandchild);
                    AfterDeleted(host, DSCLSID.RELTP_PART);
                    host.App.OnDirty.Fire(host.App, geometry);
                    if (round == 0)
                    {
                        host.Mgr.ConnectAllHandlers();
                        host.Close(Handlers.SimulationEngineEventHander);
                    }
                }

                Assert.Empty(host.Flush().CellStates);
                Assert.Empty(host.Workbench.Notifications);
            }
        }
    }
}
