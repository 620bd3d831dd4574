namespace Melviren.Meshing.AddinHandler
{
    using Melviren.Core;
    using System;
    using Melviren.Meshing.RemoteItf;
    using Melviren.IPC.Remoting;
    using Melmedex.Common.Interop.MelvirenObjectWorkbench;
    using Melmedex.Common.Interop.MelmedexWB;
    using Melviren.Common.Utilities;

    public interface IMeshingAddinHandler
    {
        bool Initialize();
        void Close();
        void Terminate();
        string Name { get; }
        Type Type { get; }
        void Connect();
    }
}
