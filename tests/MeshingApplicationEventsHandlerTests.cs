/*
 * Tests for MeshingApplicationEventsHandler that drive it through Mechanical's events on the stub
 * application and read the stub WB2 after Host.Flush. Messages added in Mechanical are expected to
 * reach Workbench as kind and text, filtered by their time stamp and by whether they were sent
 * before. Processing start and finish toggle the stoppable operation, and finishing also sends
 * pending messages. Eighteen other events become notifications named after the WB2 method. Two
 * tests check that nothing is sent before the handlers connect or after this handler is closed.
 */
using System;
using System.Globalization;
using System.Linq;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Workbench;
using Xunit;

namespace Melviren.Meshing.AddinHandler.Tests
{
    public class MeshingApplicationEventsHandlerTests
    {
        /// <summary>
        /// The WB2 method names that Notify records, one for each event in NotifyingEvents; OnDirty
        /// is not among them.
        /// </summary>
        private static readonly string[] NotificationNames =
        {
            "OnTemporaryDatabaseSave", "OnAddCADMaterials", "OnFileSaveProject", "OnRefreshAll",
            "OnRefreshMaterials", "OnRefreshGeometry", "OnRequestACLERelease", "OnACLECheckedOut",
            "OnACLECheckedIn", "OnWorkbenchBackupFiles", "OnBeforeCleanContactTool", "OnUpdateMeshCell",
            "OnDownloadResultsComplete", "OnSelectiveGeometryUpdate", "OnMeshingWantsToHide",
            "OnMeshAssemblyUpdateRigidTransforms", "OnCondensedGeometryEmptyPath", "OnMeshFileEmptyPath"
        };

        // Mechanical's events for NotificationNames, in the same order.
        private static MelvirenDelegate[] NotifyingEvents(DSAppObject app)
        {
            // Pairing is by position only. OnMechanicalWantsToHide pairs with OnMeshingWantsToHide
            // and OnSetModelAssemblyRigidTransforms with OnMeshAssemblyUpdateRigidTransforms. Two
            // of the events belong to AlbionSimAddinCaller rather than the application.
            return new[]
            {
                app.OnTemporaryDatabaseSave, app.OnAddCADMaterials, app.AlbionSimAddinCaller.OnFileSaveProject,
                app.OnRefreshAll, app.OnRefreshMaterials, app.OnRefreshGeometry, app.OnRequestACLERelease,
                app.OnACLECheckedOut, app.OnACLECheckedIn, app.OnWorkbenchBackupFiles, app.OnBeforeCleanContactTool,
                app.AlbionSimAddinCaller.OnUpdateMeshCell, app.OnDownloadResultsComplete, app.OnSelectiveGeometryUpdate,
                app.OnMechanicalWantsToHide, app.OnSetModelAssemblyRigidTransforms, app.OnCondensedGeometryEmptyPath,
                app.OnMeshFileEmptyPath
            };
        }

        // Fires every one of the handler's 24 events, with a recent message as args.
        private static void FireAllEvents(Host host)
        {
            DSAppObject app = host.App;
            // The six events not in NotifyingEvents, the last being the database's own
            // OnAddMessageToDatabase; with the eighteen above they make 24.
            MelvirenDelegate[] others =
            {
                app.OnAfterSave, app.AlbionSimAddinCaller.OnSolve, app.OnObjectChanged, app.OnProcessingStateStarted,
                app.OnProcessingStateFinished, host.Tree.MessageDatabase.OnAddMessageToDatabase
            };
            // Stamped one second ago and added to the database, so the message counts as recent
            // and pending. It is passed as args to every event, so a listening handler would send
            // it, which makes the empty-Messages checks meaningful.
            DSMessage message = new DSMessage("late", "Info", Stamp(-1));
            host.Tree.MessageDatabase.Messages.Add(message);
            foreach (MelvirenDelegate hostEvent in NotifyingEvents(app).Concat(others))
            {
                hostEvent.Fire(app, message);
            }
        }

        private static string Stamp(int secondsFromNow)
        {
            // en-US formatting gives the same text pattern on any machine; a negative
            // secondsFromNow gives a time in the past.
            return DateTime.Now.AddSeconds(secondsFromNow).ToString(CultureInfo.GetCultureInfo("en-US"));
        }

        [Fact]
        public void MessageAddedInMechanicalReachesWorkbenchWithTextAndKind()
        {
            using (Host host = new Host())
            {
                // Expected to be filed with kind Info, which Workbench receives as "Info: Mesh
                // generated."
                host.Tree.MessageDatabase.AddMessageString("Mesh generated.");

                Assert.Equal(new[] { "Info: Mesh generated." }, host.Flush().Messages);
            }
        }

        [Fact]
        public void OnlyRecentMessagesNotSentBeforeReachWorkbench()
        {
            using (Host host = new Host())
            {
                DSMessageDatabase database = host.Tree.MessageDatabase;
                DSMessage newer = new DSMessage("newer", "Warning", Stamp(-30));
                // Expected outcomes, in firing order: the message 301 s old is dropped as older
                // than five minutes, and the one 60 s ahead and the unreadable stamp are dropped.
                // The message 60 s old is sent, but the one 90 s old is dropped because the last
                // sent is newer. The message 30 s old is sent, and firing it a second time sends
                // nothing.
                DSMessage[] messages =
                {
                    new DSMessage("more than five minutes old", "Warning", Stamp(-301)),
                    new DSMessage("in the future", "Warning", Stamp(60)),
                    new DSMessage("unreadable", "Warning", "not a time"),
                    new DSMessage("never sent before", "Warning", Stamp(-60)),
                    new DSMessage("older than the last sent", "Warning", Stamp(-90)),
                    newer,
                    newer
                };
                foreach (DSMessage message in messages)
                {
                    // Fired without adding to database.Messages, so only the event's args carry
                    // each message.
                    database.OnAddMessageToDatabase.Fire(database, message);
                }

                Assert.Equal(new[] { "Warning: never sent before", "Warning: newer" }, host.Flush().Messages);
            }
        }

        [Fact]
        public void ProcessingStartedEnablesStopAndFinishedSendsPendingMessagesAndDisablesStop()
        {
            using (Host host = new Host())
            {
                DSMessageDatabase database = host.Tree.MessageDatabase;
                DSMessage sent = new DSMessage("sent", "Info", Stamp(-20));
                database.Messages.Add(sent);
                // Sent once here, so the finish below must not send it again.
                database.OnAddMessageToDatabase.Fire(database, sent);
                host.App.OnProcessingStateStarted.Fire(host.App, null);
                // Flush first, so everything queued so far has reached Workbench before the flag
                // is read.
                Assert.True(host.Flush().StopEnabled);

                // Added with no event fired; its stamp is newer than the sent one (10 s against 20
                // s ago), and the test expects processing finished to pick it up.
                database.Messages.Add(new DSMessage("pending", "Error", Stamp(-10)));
                host.App.OnProcessingStateFinished.Fire(host.App, null);

                WB2 workbench = host.Flush();
                Assert.Equal(new[] { "Info: sent", "Error: pending" }, workbench.Messages);
                Assert.False(workbench.StopEnabled);
            }
        }

        [Fact]
        public void EachOtherEventReachesWorkbenchUnderItsNameInOrder()
        {
            using (Host host = new Host())
            {
                // Fired in reverse so the check shows that notifications follow firing order, not
                // a fixed order.
                foreach (MelvirenDelegate hostEvent in NotifyingEvents(host.App).Reverse())
                {
                    hostEvent.Fire(host.App, null);
                }

                Assert.Equal(NotificationNames.Reverse(), host.Flush().Notifications);
            }
        }

        [Fact]
        public void BeforeConnectNothingIsSentAndNothingFails()
        {
            using (Host host = new Host(connect: false))
            {
                // All 24 events fire while the handlers are initialized but not connected. The
                // test expects no exception, and nothing held back that would reach Workbench
                // after the later connect.
                FireAllEvents(host);
                host.Mgr.ConnectAllHandlers();

                WB2 workbench = host.Flush();
                Assert.Empty(workbench.Messages);
                Assert.Empty(workbench.Notifications);
                // Stays false although processing start was among the events fired.
                Assert.False(workbench.StopEnabled);
            }
        }

        [Fact]
        public void ClosedHandlerHearsNoneOfItsEvents()
        {
            using (Host host = new Host())
            {
                // Stop is enabled and flushed before the close, so a later change to it would
                // show.
                host.App.OnProcessingStateStarted.Fire(host.App, null);
                host.Flush();
                host.Close(Handlers.SimulationApplicationEventHandler);

                FireAllEvents(host);

                WB2 workbench = host.Flush();
                Assert.Empty(workbench.Messages);
                Assert.Empty(workbench.Notifications);
                // Still true, because processing finished fired after the close and did not reach
                // Workbench.
                Assert.True(workbench.StopEnabled);
            }
        }
    }
}
