/*
 * Tests for MeshingAddinMgr, each building a Host that initializes the manager against the stub
 * Workbench and terminates it on disposal. They cover which handlers Initialize registers and
 * when. They also cover the connect failure when Workbench serves nothing, the three ways of
 * running a callback (synchronous reentrant, asynchronous, serialized) and how busy exceptions
 * become messages. The rest cover shutdown through parent exit, normal exit or Terminate, and slot
 * registration. Several checks read the stub WB2 only after Host.Flush, which drains the
 * serialized callback queue, so whatever went through that queue is in place before the asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Ansys.Core.Commands;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melmedex.Common.Interop.WBUtils;
using Workbench;
using Xunit;

namespace Melviren.Meshing.AddinHandler.Tests
{
    public class MeshingAddinMgrTests
    {
        /// <summary>
        /// The three handler slots, walked to check that none is registered when the applet is not
        /// in memory.
        /// </summary>
        private static readonly Handlers[] AllHandlers =
        {
            Handlers.SimulationEngineEventHander, Handlers.SimulationParameterEventHandler,
            Handlers.SimulationApplicationEventHandler
        };

        [Fact]
        public void InitializeCreatesRegistersAndSubscribesTheThreeHandlers()
        {
            using (Host host = new Host())
            {
                // GetHandler returns the handler object itself, so IsType checks the exact class
                // registered in each slot.
                Assert.IsType<StateEngineEventsHandler>(host.Mgr.GetHandler(Handlers.SimulationEngineEventHander));
                Assert.IsType<ParameterEventsHandler>(host.Mgr.GetHandler(Handlers.SimulationParameterEventHandler));
                Assert.IsType<MeshingApplicationEventsHandler>(host.Mgr.GetHandler(Handlers.SimulationApplicationEventHandler));

                // Two application events and one parameter event are fired. WB2 records only the
                // application events in Notifications, under the name of its own method, so the
                // expected list holds two names. The removal targets an id that was never created,
                // which the stub's dictionary ignores.
                host.App.OnDirty.Fire(host.App, null);
                host.App.OnRemoveParameter.Fire(host.App, new MelvirenParameterEventArgs());
                host.App.OnRefreshAll.Fire(host.App, null);
                // Flush runs before the list is read, so anything still waiting in the serialized
                // queue has reached the stub by then.
                Assert.Equal(new[] { "OnDirty", "OnRefreshAll" }, host.Flush().Notifications);
            }
        }

        [Fact]
        public void InitializeWithTheAppletNotInMemoryCreatesNoHandler()
        {
            // With InMemory 0, Initialize is expected to register nothing; connect is off, so only
            // Initialize runs.
            using (Host host = new Host(connect: false, inMemory: false))
            {
                foreach (Handlers handler in AllHandlers)
                {
                    // GetHandler is expected to throw KeyNotFoundException for an empty slot
                    // rather than return null.
                    Assert.Throws<KeyNotFoundException>(() => host.Mgr.GetHandler(handler));
                }
            }
        }

        [Fact]
        public void ConnectWithNoWorkbenchServedFailsWithTheHandlersMessage()
        {
            // served false gives the connection a null server, so Connect returns null for every
            // type and IsServerRunningAndConnected reports false.
            using (Host host = new Host(connect: false, served: false))
            {
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => host.Mgr.ConnectAllHandlers());
                // Compared character for character, so the text must match the handler's message
                // exactly as it stands.
                Assert.Equal("Unable to connect StateEngineEventsHandlder from Mechanical to Workbench.", e.Message);
            }
        }

        [Fact]
        public void SynchronousReentrantCallbackRunsUIWorkItemsWhileWaiting()
        {
            using (Host host = new Host())
            {
                // The event lets the callback see that the UI work ran; Set returns true, so
                // uiWork returns 0.
                ManualResetEvent uiWorkDone = new ManualResetEvent(false);
                MelvirenDelegateFunc uiWork = (sender, args) => uiWorkDone.Set() ? 0 : 1;
                MelvirenDelegate workItem = new MelvirenDelegate();
                workItem.AddCFncPtr(Marshal.GetFunctionPointerForDelegate(uiWork));
                bool completed = false;

                host.Mgr.ExecuteSynchronousReentrantCallback((sender, args) =>
                {
                    // The UI work item is queued from inside the callback, which then blocks up to
                    // 5 s. completed is true only if Mechanical's UI work items were run while the
                    // manager waited on this callback.
                    new MelvirenUIWorkItemQueue().QueueUIWorkItem(workItem, null, true);
                    completed = uiWorkDone.WaitOne(5000);
                }, null, null);

                // completed is read right after the call, which relies on the synchronous call not
                // returning before the callback has finished.
                Assert.True(completed);
                // A function pointer from GetFunctionPointerForDelegate does not keep the delegate
                // alive, so KeepAlive holds uiWork until after the work item has run.
                GC.KeepAlive(uiWork);
            }
        }

        [Fact]
        public void AsynchronousCallbackRunsOffTheCallersThread()
        {
            using (Host host = new Host())
            {
                ManualResetEvent done = new ManualResetEvent(false);
                int callbackThread = 0;

                // The callback records its thread and signals; the caller waits up to 5 s before
                // comparing thread ids.
                host.Mgr.ExecuteAsynchronousCallback((sender, args) =>
                {
                    callbackThread = Thread.CurrentThread.ManagedThreadId;
                    done.Set();
                }, null, null);

                Assert.True(done.WaitOne(5000));
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, callbackThread);
            }
        }

        [Fact]
        public void SerializedCallbacksRunOneAtATimeInOrderAndAllBeforeTheFlushReturns()
        {
            using (Host host = new Host())
            {
                List<int> order = new List<int>();
                int running = 0;
                bool overlapped = false;
                for (int i = 1; i <= 5; ++i)
                {
                    // n copies i because a for loop shares one variable across iterations, and
                    // every closure would otherwise see its final value.
                    int n = i;
                    host.Mgr.ExecuteAsynchronousSerializedCallback((sender, args) =>
                    {
                        overlapped |= Interlocked.Increment(ref running) > 1;
                        // Earlier callbacks sleep longer (5 ms for n = 1, down to 1 ms for n = 5).
                        // If they overlapped, later ones would tend to finish first and break the
                        // 1 to 5 order, and running would pass 1.
                        Thread.Sleep(6 - n);
                        order.Add(n);
                        Interlocked.Decrement(ref running);
                    }, null, null);
                }

                // The asserts follow directly, so all five callbacks must have finished before
                // this returns.
                host.Mgr.MakeAllCallbacksInAsynchronousSerializedCallbackQueue();

                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, order);
                Assert.False(overlapped);
            }
        }

        [Fact]
        public void BusyWorkbenchOrApplicationBecomesAMessage()
        {
            using (Host host = new Host())
            {
                // The expected texts come from the stub string table, whose get_String throws for
                // an unknown id.
                WBStringTable stringTable = (WBStringTable)host.Applet.StringTable;
                DSMessageDatabase database = host.Tree.MessageDatabase;

                // Each way of running a callback gets a busy exception; the test expects each to
                // be caught and turned into a database message rather than thrown to the caller.
                host.Mgr.ExecuteSynchronousReentrantCallback((sender, args) => { throw new FrameworkBusyException(); }, null, null);
                host.Mgr.ExecuteAsynchronousCallback((sender, args) => { throw new ApplicationBusyException(); }, null, null);
                // The asynchronous callback runs on another thread, so this polls up to 500 times
                // 10 ms (5 s) until its message lands. Without the wait it could land after the
                // serialized one, and the order asserted below would not hold.
                for (int wait = 0; wait < 500 && database.NumMessages < 2; ++wait)
                {
                    Thread.Sleep(10);
                }
                host.Mgr.ExecuteAsynchronousSerializedCallback((sender, args) => { throw new FrameworkBusyException(); }, null, null);
                host.Flush();

                // Expected in the order the callbacks ran: FrameworkBusyException gives
                // ID_WORKBENCH_BUSY and ApplicationBusyException gives ID_OTHERAPPBUSY.
                Assert.Equal(new[] { stringTable.get_String("ID_WORKBENCH_BUSY"), stringTable.get_String("ID_OTHERAPPBUSY"),
                    stringTable.get_String("ID_WORKBENCH_BUSY") },
                    new[] { database.GetMessage(0).Text, database.GetMessage(1).Text, database.GetMessage(2).Text });
                // The first busy message is also expected to reach Workbench, with kind Info.
                Assert.Equal("Info: " + stringTable.get_String("ID_WORKBENCH_BUSY"), host.Flush().Messages[0]);
            }
        }

        [Fact]
        public void ParentProcessExitedClosesEverythingAndWarnsTheUser()
        {
            using (Host host = new Host())
            {
                StringWriter shown = new StringWriter();
                TextWriter console = Console.Out;
                // Console output is captured to read the warning, which the stub script object
                // writes as caption, colon, message. finally restores the console even if the call
                // throws, so later tests write to the real one.
                Console.SetOut(shown);
                try
                {
                    host.Mgr.OnParentProcessExited(null, null);
                }
                finally
                {
                    Console.SetOut(console);
                }
                bool ran = false;
                host.Mgr.ExecuteSynchronousReentrantCallback((sender, args) => ran = true, null, null);
                host.Mgr.ExecuteAsynchronousCallback((sender, args) => ran = true, null, null);
                host.App.OnRefreshAll.Fire(host.App, null);
                // Gives an asynchronous callback or a queued notification time to run if it still
                // would, so the negative asserts below mean something.
                Thread.Sleep(100);

                // Trim drops the line break that Console.WriteLine adds.
                Assert.Equal("Meshing: Workbench has exited unexpectedly. Export the mesh from Meshing to keep your work.",
                    shown.ToString().Trim());
                Assert.False(ran);
                Assert.Empty(host.Workbench.Notifications);
            }
        }

        [Fact]
        public void NormalWorkbenchExitUnlocksMenus()
        {
            using (Host host = new Host())
            {
                // Locked first so that the unlock is visible.
                host.App.GUIState.MenusLocked = true;

                host.Mgr.IndicateNormalWB2Exit();

                Assert.False(host.App.GUIState.MenusLocked);
            }
        }

        [Fact]
        public void RegisterHandlerRefusesATakenSlot()
        {
            using (Host host = new Host())
            {
                object registered = host.Mgr.GetHandler(Handlers.SimulationParameterEventHandler);

                // The slot is already taken, so RegisterHandler returns false, and Same checks by
                // reference that the first handler stays.
                Assert.False(host.Mgr.RegisterHandler(Handlers.SimulationParameterEventHandler, new ParameterEventsHandler(host.Mgr)));
                Assert.Same(registered, host.Mgr.GetHandler(Handlers.SimulationParameterEventHandler));
            }
        }

        [Fact]
        public void FlushReturnsWhenNoSerializerRuns()
        {
            // Four hosts in states where the test expects no serializer thread to run: applet not
            // in memory, Workbench not served, terminated, and after parent exit. Disposal calls
            // Terminate again on each, so a repeated Terminate must not throw either.
            using (Host notInMemory = new Host(connect: false, inMemory: false))
            using (Host notServed = new Host(connect: false, served: false))
            using (Host terminated = new Host())
            using (Host parentExited = new Host())
            {
                terminated.Mgr.Terminate();
                parentExited.Mgr.OnParentProcessExited(null, null);

                foreach (Host host in new[] { notInMemory, notServed, terminated, parentExited })
                {
                    // Flush runs on a background thread joined with a 5 s limit, so a flush that
                    // would wait forever fails the test instead of hanging the run, and the stuck
                    // thread cannot keep the process alive.
                    Thread flush = new Thread(() => host.Flush()) { IsBackground = true };
                    flush.Start();
                    Assert.True(flush.Join(5000));
                }
            }
        }

        [Fact]
        public void TerminateStopsTheSerializerThread()
        {
            using (Host host = new Host())
            {
                // Reads the private field by name; if _serializerThread is renamed, GetField
                // returns null and this line throws.
                Thread serializer = (Thread)typeof(MeshingAddinMgr)
                    .GetField("_serializerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Mgr);

                host.Mgr.Terminate();

                // Join returns true only if the thread ended within 5 s of Terminate.
                Assert.True(serializer.Join(5000));
            }
        }
    }
}
