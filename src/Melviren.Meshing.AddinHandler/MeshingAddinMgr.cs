/*
 * Coordinates the meshing add-in's handlers and dispatches callbacks toward the server side.
 * Initialize stores the WB object and the connection, watches the server process for exit on
 * non-Unix platforms, and looks up the DSApplet application object. It then constructs the
 * event-handler objects, passing itself so they can register through RegisterHandler as
 * ParameterEventsHandler does, starts the serializer thread and calls Initialize on every
 * registered handler; connecting the handlers over IPC is a separate call to ConnectAllHandlers.
 * Callbacks run in one of three ways: blocking while pumping the UI work-item queue,
 * fire-and-forget through BeginInvoke, or in enqueue order on the serializer thread. Once the
 * unexpected-exit path sets parentProcessHasExited, every dispatch method does nothing.
 */
using Melviren.Common.Utilities;
using Melviren.IPC.Remoting.Client;

using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melmedex.Common.Interop.MelmedexWB;
using Melmedex.Common.Interop.DSGUIState;
using Melmedex.Common.Interop.DSObjectsAuto;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.WBUtils;

using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;

namespace Melviren.Meshing.AddinHandler
{
    public class MeshingAddinMgr
    {
        #region Members

        private IWB wb;
        // Keep a list of ipc handlers.
        readonly private Dictionary<Handlers, IMeshingAddinHandler> meshingHandlers;
        private IClientToServerConnection clientToServerConnection;
        /// <summary>
        /// Created in Initialize. ExecuteSynchronousReentrantCallback drains it while it waits, and
        /// the exit path posts the user notification to it.
        /// </summary>
        private IMelvirenUIWorkItemQueue queue;

        IApplet _dsIApplet;
        IDSAppObject _dsAppObject;

        #region "IDataUtilities"

        // Serializer support.
        private readonly object _serializerLock;
        /// <summary>
        /// Close sets this event. The serializer thread polls it every 10 ms and leaves its loop
        /// once it sees the signal.
        /// </summary>
        private readonly AutoResetEvent _serializerTerminateEvent;
        private Thread _serializerThread;
        /// <summary>
        /// Producers enqueue from any thread while the serializer thread dequeues, so every access
        /// happens under _serializerLock.
        /// </summary>
        private readonly Queue<SerializerData> _serializerQueue;

        /// <summary>
        /// One queued call. The parameterless constructor leaves the callback null, and the
        /// serializer loop uses that record to mean the queue was empty.
        /// </summary>
        private class SerializerData
        {
            // Public members
            public readonly WB2EventCallback callback;
            public readonly object sender;
            public readonly EventArgs args;

            #region Constructors
            public SerializerData()
            {
                callback = null;
                sender = null;
                args = null;
            }

            public SerializerData(WB2EventCallback callback,
                                  object sender,
                                  EventArgs args)
            {
                this.callback = callback;
                this.sender = sender;
                this.args = args;
            }
            #endregion // Constructors
        }

        #endregion // "IDataUtilities"
        #endregion // Members

        #region Constructor

        public MeshingAddinMgr()
        {
            meshingHandlers = new Dictionary<Handlers, IMeshingAddinHandler>();

            #region "IDataUtilities"

            // Serializer support.
            _serializerLock = new Object();
            _serializerTerminateEvent = new AutoResetEvent(false);
            _serializerQueue = new Queue<SerializerData>();
            #endregion // "IDataUtilities"
        }   

        #endregion // Constructor

        #region Handling Events from Mech

        /// <summary>
        /// Taken by Initialize and by IndicateNormalWB2Exit, so marking a normal exit cannot
        /// interleave with setup.
        /// </summary>
        private object lockObject = new object();
        private System.Diagnostics.Process parentProcess;
        private bool parentProcessHasExited = false;
        /// <summary>
        /// Set by IndicateNormalWB2Exit. While it is true, an exit of the server process is treated
        /// as expected and parentProcess_Exited does nothing.
        /// </summary>
        private bool normalWB2Exit = false;

        /// <summary>
        /// The delegate is kept in a field so that it stays reachable while native code holds the
        /// function pointer made from it.
        /// </summary>
        MelvirenDelegateFunc onParentProcessExitedDelegate;
        IntPtr onParentProcessExitedPtr = IntPtr.Zero;

        #endregion // Handling Event from Mech

        #region IMeshingAddinMgr

        #region Initialization and Termination

        public void Initialize(IWB wb,
                               IClientToServerConnection clientToServerConnection)
        {
            Trace.WriteLine("Started Initilizing MeshingAddinMgr");

            lock (lockObject)
            {
                #region Setup Process Monitor
                // Exit monitoring is skipped on Unix, so this code never starts the exit path
                // there.
                if ((Environment.OSVersion.Platform != PlatformID.Unix))
                {
                    try
                    {
                        // GetProcessById throws if no process has that id. The catch only logs, so
                        // initialization continues without exit monitoring.
                        parentProcess = System.Diagnostics.Process.GetProcessById(clientToServerConnection.ServerProcessId);

                        if (parentProcess != null)
                        {
                            // Process.Exited is raised only when EnableRaisingEvents is true.
                            parentProcess.EnableRaisingEvents = true;
                            parentProcess.Exited += new EventHandler(parentProcess_Exited);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLineIf(TraceHelper.Error, "Failed to connect to parent process to monitor exit.");
                        Trace.WriteLineIf(TraceHelper.Error, e);
                    }
                }
                #endregion // Setup Process Monitor

                queue = new MelvirenUIWorkItemQueue(); 

                this.wb = wb;
                this.clientToServerConnection = clientToServerConnection;

                // Get Simulation applet interface exposed by the interop dll, and try setup the events.
                _dsIApplet = wb.AppletList.get_WBApplet("DSApplet");

                // When the DSApplet is not loaded, Initialize returns early. No handlers are built
                // and no serializer thread starts, so _serializerThread stays null and serialized
                // callbacks are never run.
                if (_dsIApplet.InMemory == 0)
                {
                    // WB is running, but DS isn't in.
                    return;
                }

                // DS Applet is already in WB2...
                IWBApplet iwbapplet = _dsIApplet.Applet;
                _dsAppObject = iwbapplet.App as IDSAppObject;

                if (_dsAppObject == null)
                {
                    // Not sure if we can safely continue...
                    return;
                }


                // StateEngineEventsHandler
                new StateEngineEventsHandler(this);

                // ParameterEventsHandler
                new ParameterEventsHandler(this);

                // MeshingApplicationEventsHandler - will handle any events related to data model.
                new MeshingApplicationEventsHandler(this);

                // Finish by starting a serializer thread for now; the idea is that any client-server
                // communication will be made through this thread, which means no sync issues when
                // transferring objects between client and server.
                _serializerThread = new Thread(ServiceAsynchronousSerializedCallbackQueue);
                // The thread starts before InitializeAllHandlers runs, so callbacks that handlers
                // enqueue while initializing get serviced.
                _serializerThread.Start();

                // Initialize.
                InitializeAllHandlers();
            }

            Trace.WriteLine("Finished Initilizing MeshingAddinMgr");
            
        }

        /// <summary>
        /// Connect all handlers over IPC.
        /// </summary>
        public void ConnectAllHandlers()
        {
            // An exception from a handler's Connect stops the loop and leaves later handlers
            // unconnected. ParameterEventsHandler throws when it gets no proxy.
            foreach (IMeshingAddinHandler addinHandler in meshingHandlers.Values)
            {
                addinHandler.Connect();
            }
        }

        /// <summary>
        /// Process.Exited is raised on a worker thread, so the user notification is posted to the
        /// UI work-item queue instead of being shown here. In NinjaMode, with the hidden flag set,
        /// this method only calls FileExit.
        /// </summary>
        private void parentProcess_Exited(object sender, EventArgs e)
        {
            if (!normalWB2Exit)
            {
                if (wb.NinjaMode && _dsAppObject.NinjaMechanicalIsHidden)
                {
                    wb.FileExit();
                }
                else
                {
                    //Indicate that WB2 has exited abnormally.
                    wb.WB2HasExited();

                    //Inform user that Workbench will Exit.
                    onParentProcessExitedDelegate += new MelvirenDelegateFunc(OnParentProcessExited);
                    // The pointer is wrapped in a native delegate object and queued as a UI work
                    // item, so OnParentProcessExited later runs from the UI queue.
                    onParentProcessExitedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onParentProcessExitedDelegate);
                    INoMarshalMelvirenDelegate del = new MelvirenDelegate();
                    del.AddCFncPtr(onParentProcessExitedPtr);
                    queue.QueueUIWorkItem((IMelvirenDelegate)del, null, true);
                }
            }
        }

        /// <summary>
        /// First closes the serializer and all handlers, then sets parentProcessHasExited so every
        /// Execute* method becomes a no-op, and finally shows a message. If loading the DSApplet's
        /// xml/dsstringtable.xml fails at any step, the built-in English caption and message are
        /// kept. Once the first string loads, though, the message is already replaced even if the
        /// caption lookup then fails.
        /// </summary>
        public int OnParentProcessExited(Object sender, Object args)
        {
            Close();
            this.parentProcessHasExited = true;

            //Notify User.
            string caption = "Mechanical Application";
            string message = "Workbench has crashed. Please Export from Mechanical to save your work.";

            try
            {
                IWBStringTable DSStringTable = new WBStringTable();
                string dsstringtablepath = wb.get_InstallDir("DSApplet");
                dsstringtablepath = System.IO.Path.Combine(dsstringtablepath, @"xml");
                dsstringtablepath = System.IO.Path.Combine(dsstringtablepath, "dsstringtable.xml");
                DSStringTable.Load(dsstringtablepath);
                message = DSStringTable.get_String("ID_WorkbenchCrashWarning_ForMesh");
                caption = DSStringTable.get_String("ID_AboutDlgHeaderMeshing");
            }
            catch (Exception) { }

            IWBScript wbScript = new WBScript() as IWBScript;
            if (wbScript != null)
            {
                // The dialog gets the WB window handle as its owner and receives !wb.Hidden as its
                // second argument.
                wbScript.Out(message, (!wb.Hidden), caption, null, wb.hWnd);
            }

            return 0;
        }

        public IClientToServerConnection ClientToServerConnection
        {
            get { return clientToServerConnection; }
        }

        /// <summary>
        /// Called from Initialize inside the lock, after the handler objects have registered. The
        /// bool each handler's Initialize returns is ignored.
        /// </summary>
        private void InitializeAllHandlers()
        {
            foreach (IMeshingAddinHandler addinHandler in meshingHandlers.Values)
            {
                addinHandler.Initialize();
            }
        }

        /// <summary>
        /// Unlocks the menus through the GUI state and marks the exit as normal, so a later exit of
        /// the server process is ignored. If reading GUIState throws, including when _dsAppObject
        /// is null because Initialize returned early, the unlock is skipped but the flag is still
        /// set.
        /// </summary>
        public void IndicateNormalWB2Exit()
        {
            Trace.WriteLine("Indicating Normal Exit");

            lock (lockObject)
            {
                IDSGUIState dsGUIState = null;
                try
                {
                    dsGUIState = _dsAppObject.GUIState as IDSGUIState;
                }
                catch (Exception)
                {
                    normalWB2Exit = true;
                }

                if (dsGUIState != null)
                {
                    dsGUIState.MenusLocked = false;
                }

                normalWB2Exit = true;
            }
            Trace.WriteLine("Finished Indicating Normal Exit");
        }

        /// <summary>
        /// Returns false when the key is already present, and keeps the existing handler.
        /// </summary>
        public bool RegisterHandler(Handlers handler, IMeshingAddinHandler addinHandler)
        {
            if (meshingHandlers.ContainsKey(handler))
            {
                return false;
            }

            meshingHandlers.Add(handler, addinHandler);
            return true;
        }

        public Object GetHandler(Handlers handler)
        {
            // The dictionary indexer throws KeyNotFoundException for a handler kind that was never
            // registered.
            return meshingHandlers[handler];
        }
        
        /// <summary>
        /// Signals the serializer thread but does not wait for it, so a callback that is already
        /// running can finish after Close returns.
        /// </summary>
        public void Close()
        {
            _serializerTerminateEvent.Set();
            foreach (IMeshingAddinHandler addinHandler in meshingHandlers.Values)
            {
                addinHandler.Close();
            }
        }

        public void Terminate()
        {
            Close();
        }

        #endregion // Initialization and Termination

        #region "IDataUtilities"

        public IWB WB
        {
            get { return wb; }
        }

        /// <summary>
        /// Execute a callback immediately but continue processing the UI event queue while
        /// waiting for the result.
        /// </summary>
        /// <param name="callback">the target callback.</param>
        /// <param name="sender">the event "sender" to send to the target callback.</param>
        /// <param name="args">the event arguments for the target callback</param>
        public void ExecuteSynchronousReentrantCallback(WB2EventCallback callback, object sender, EventArgs args)
        {
            // Does nothing once the unexpected-exit path has run.
            if (parentProcessHasExited == false)
            {
                // The callback runs on another thread through BeginInvoke. Meanwhile this thread
                // waits in 10 ms slices and runs one UI work item after each timeout, so queued UI
                // work keeps progressing while the callback runs.
                IAsyncResult ar = callback.BeginInvoke(sender, args, null, null);
                while (ar.AsyncWaitHandle.WaitOne(10, false) == false)
                {
                    queue.ExecuteUIWorkItem();
                }
                try
                {
                    // EndInvoke rethrows the callback's exception. The two busy exceptions become
                    // entries in the message database; any other exception propagates to the
                    // caller.
                    callback.EndInvoke(ar);
                }
                catch (Ansys.Core.Commands.FrameworkBusyException)
                {
                    AddMessageToMessageDatabase("ID_WORKBENCH_BUSY");
                }
                catch (Ansys.Core.Commands.ApplicationBusyException)
                {
                    AddMessageToMessageDatabase("ID_OTHERAPPBUSY");
                }
            }
        }

        /// <summary>
        /// Execute a callback immediately and free the WB2 message queue arbitrarily.
        /// </summary>
        /// <param name="callback">the target callback.</param>
        /// <param name="sender">the event "sender" to send to the target callback.</param>
        /// <param name="args">the event arguments for the target callback</param>
        public void ExecuteAsynchronousCallback(WB2EventCallback callback, object sender, EventArgs args)
        {
            if (parentProcessHasExited == false)
            {
                // The callback is passed as the async state so the completion routine can call
                // EndInvoke on it. Nothing waits for the result.
                callback.BeginInvoke(sender, args, ExecuteAsynchronousCallbackCleanup, callback);
            }
        }

        /// <summary>
        /// Execute a callback at some point in a serialized callback queue.
        /// </summary>
        /// <param name="callback">the target callback.</param>
        /// <param name="sender">the event "sender" to send to the target callback.</param>
        /// <param name="args">the event arguments for the target callback</param>
        public void ExecuteAsynchronousSerializedCallback(WB2EventCallback callback, object sender, EventArgs args)
        {
            if (parentProcessHasExited == false)
            {
                // Only enqueues. The serializer thread runs the callback later, in enqueue order.
                SerializerData serializeData = new SerializerData(callback, sender, args);
                lock (_serializerLock)
                {
                    _serializerQueue.Enqueue(serializeData);
                }
            }
        }

        /// <summary>
        /// Shortcut routine to force all already-queued asynchronous serialized callbacks
        /// to complete.
        /// </summary>
        public void MakeAllCallbacksInAsynchronousSerializedCallbackQueue()
        {
            // Enqueues a marker behind everything already queued and waits until the serializer
            // thread runs it, which means all earlier items have been handled. The wait also ends
            // if the thread was never started or has stopped. If the exit flag is set, the marker
            // is not enqueued and the wait lasts until the thread stops.
            using(AllCallbacksCompletedMarkerEventArgs callbackCompleted = new AllCallbacksCompletedMarkerEventArgs())
            {
                ExecuteAsynchronousSerializedCallback(
                    new WB2EventCallback(AllCallbacksCompletedMarker),
                    null,
                    callbackCompleted);
                while (callbackCompleted.CallbackCompleted.WaitOne(10, false) == false)
                {
                    // No serializer thread runs the marker any more.
                    if (_serializerThread == null || _serializerThread.IsAlive == false)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Runs on the serializer thread and releases the waiter in
        /// MakeAllCallbacksInAsynchronousSerializedCallbackQueue.
        /// </summary>
        private void AllCallbacksCompletedMarker(object sender, EventArgs args)
        {
            ((AllCallbacksCompletedMarkerEventArgs)args).CallbackCompleted.Set();
        }

        /// <summary>
        /// Owns the event that the marker sets. Dispose closes that event once, and the disposed
        /// flag guards against a second close.
        /// </summary>
        class AllCallbacksCompletedMarkerEventArgs : EventArgs, IDisposable
        {
            public AutoResetEvent CallbackCompleted = new AutoResetEvent(false);

            #region IDisposable Members

            private bool disposed = false;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (disposing && !disposed)
                {
                    //dispose of managed objects here
                    CallbackCompleted.Close();
                }
                disposed = true;
            }
            #endregion // IDisposable Members
        }


        #region Privates To Support IDataUtilities

        /// <summary>
        /// Completion routine for ExecuteAsynchronousCallback, running on the callback's worker
        /// thread. Only the two busy exceptions are caught here.
        /// </summary>
        private void ExecuteAsynchronousCallbackCleanup(IAsyncResult result)
        {
            WB2EventCallback callback = (WB2EventCallback)result.AsyncState;
            try
            {
                callback.EndInvoke(result);
            }
            catch (Ansys.Core.Commands.FrameworkBusyException)
            {
                AddMessageToMessageDatabase("ID_WORKBENCH_BUSY");
            }
            catch (Ansys.Core.Commands.ApplicationBusyException)
            {
                AddMessageToMessageDatabase("ID_OTHERAPPBUSY");
            }
        }

        /// <summary>
        /// Body of the serializer thread. If the server is not running and connected when the
        /// thread starts, it returns at once and queued callbacks are never run. Otherwise each
        /// loop pass waits up to 10 ms and handles at most one item, so 50 queued instant callbacks
        /// take at least about 500 ms to drain.
        /// </summary>
        private void ServiceAsynchronousSerializedCallbackQueue()
        {
            if (ClientToServerConnection.IsServerRunningAndConnected() == true)
            {
                while (_serializerTerminateEvent.WaitOne(10, false) == false)
                {
                    // A fresh empty record stands for "nothing dequeued". Its null callback makes
                    // the loop skip the call.
                    SerializerData serializeData = new SerializerData();
                    lock (_serializerLock)
                    {
                        if (_serializerQueue.Count > 0)
                        {
                            serializeData = _serializerQueue.Dequeue();
                        }
                    }
                    if (serializeData.callback != null)
                    {
                        if (parentProcessHasExited == false)
                        {
                            try
                            {
                                // Runs outside the lock, so producers can keep enqueuing while a
                                // long callback executes.
                                serializeData.callback(serializeData.sender, serializeData.args);
                            }
                            catch (Ansys.Core.Commands.FrameworkBusyException)
                            {
                                AddMessageToMessageDatabase("ID_WORKBENCH_BUSY");
                            }
                            catch (Ansys.Core.Commands.ApplicationBusyException)
                            {
                                AddMessageToMessageDatabase("ID_OTHERAPPBUSY");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the localized text for the ID in the DSApplet string table and adds it to the
        /// DS tree's message database. Every dispatch path uses this to report the two busy
        /// exceptions.
        /// </summary>
        private void AddMessageToMessageDatabase(string messageID)
        {
            String stringTableResponse = (_dsIApplet.StringTable as IWBStringTable).get_String(messageID);
            IDSMessageDatabase msgDatabase = (_dsAppObject.Tree as IDSTreeRootAuto).MessageDatabase as IDSMessageDatabase;
            msgDatabase.AddMessageString(stringTableResponse);
        }


        #endregion // Privates To Support IDataUtilities

        #endregion "IDataUtilities"

        #endregion // IMeshingAddinMgr
    }
}
