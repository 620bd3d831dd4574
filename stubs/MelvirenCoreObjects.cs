// Stand-in for Mechanical's interop: its event objects (MelvirenDelegate), its UI work queue and
// the event arguments that the add-in reads.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melmedex.Common.Interop.MelvirenCoreObjects
{
    public interface IMelvirenDelegate
    {
        void Fire(object sender, object args);
    }

    public interface INoMarshalMelvirenDelegate
    {
        void AddCFncPtr(IntPtr fncPtr);
        void RemoveCFncPtr(IntPtr fncPtr);
    }

    /// <summary>
    /// An event of Mechanical: keeps the function pointers added to it and calls each one
    /// with (sender, args) when the host fires the event.
    /// </summary>
    public class MelvirenDelegate : IMelvirenDelegate, INoMarshalMelvirenDelegate
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CFnc([MarshalAs(UnmanagedType.IUnknown)] object sender,
                                  [MarshalAs(UnmanagedType.IUnknown)] object args);

        private readonly List<IntPtr> fncPtrs = new List<IntPtr>();

        public void AddCFncPtr(IntPtr fncPtr)
        {
            lock (this.fncPtrs)
            {
                this.fncPtrs.Add(fncPtr);
            }
        }

        public void RemoveCFncPtr(IntPtr fncPtr)
        {
            lock (this.fncPtrs)
            {
                this.fncPtrs.Remove(fncPtr);
            }
        }

        public void Fire(object sender, object args)
        {
            IntPtr[] fncPtrs;
            lock (this.fncPtrs)
            {
                fncPtrs = this.fncPtrs.ToArray();
            }
            foreach (IntPtr fncPtr in fncPtrs)
            {
                // Mono hands back the add-in's own delegate, whose type is not CFnc.
                Marshal.GetDelegateForFunctionPointer(fncPtr, typeof(CFnc)).DynamicInvoke(sender, args);
            }
        }
    }

    public interface IMelvirenUIWorkItemQueue
    {
        void QueueUIWorkItem(IMelvirenDelegate workItem, object args, bool isAsynchronous);
        void ExecuteUIWorkItem();
    }

    /// <summary>
    /// Mechanical's UI work queue; there is one per process.
    /// </summary>
    public class MelvirenUIWorkItemQueue : IMelvirenUIWorkItemQueue
    {
        private static readonly Queue<KeyValuePair<IMelvirenDelegate, object>> workItems =
            new Queue<KeyValuePair<IMelvirenDelegate, object>>();

        public void QueueUIWorkItem(IMelvirenDelegate workItem, object args, bool isAsynchronous)
        {
            lock (workItems)
            {
                workItems.Enqueue(new KeyValuePair<IMelvirenDelegate, object>(workItem, args));
            }
        }

        public void ExecuteUIWorkItem()
        {
            KeyValuePair<IMelvirenDelegate, object>[] queued;
            lock (workItems)
            {
                queued = workItems.ToArray();
                workItems.Clear();
            }
            foreach (KeyValuePair<IMelvirenDelegate, object> workItem in queued)
            {
                workItem.Key.Fire(null, workItem.Value);
            }
        }
    }

    public interface IMelvirenPropertyChangeEventArgs
    {
        uint DispID { get; }
    }

    public interface IMelvirenObjectChangedEventArgs
    {
        uint ObjectCLSID { get; }
    }

    public interface IMelvirenParameterEventArgs
    {
        int ParamId { get; }
        string Value { get; }
    }

    public interface IMelvirenCreateParameterEventArgs : IMelvirenParameterEventArgs
    {
        int Access { get; }
        int Type { get; }
        uint FolderDSId { get; }
        string Name { get; }
        string UnitString { get; }
        string QuantityName { get; }
        string Expression { get; }
        int ExpressionID { get; }
        string UnitSystemName { get; }
    }

    public class MelvirenPropertyChangeEventArgs : IMelvirenPropertyChangeEventArgs
    {
        public uint DispID { get; set; }
    }

    public class MelvirenObjectChangedEventArgs : IMelvirenObjectChangedEventArgs
    {
        public uint ObjectCLSID { get; set; }
    }

    public class MelvirenParameterEventArgs : IMelvirenCreateParameterEventArgs
    {
        public int ParamId { get; set; }
        public string Value { get; set; }
        public int Access { get; set; }
        public int Type { get; set; }
        public uint FolderDSId { get; set; }
        public string Name { get; set; }
        public string UnitString { get; set; }
        public string QuantityName { get; set; }
        public string Expression { get; set; }
        public int ExpressionID { get; set; }
        public string UnitSystemName { get; set; }
    }
}
