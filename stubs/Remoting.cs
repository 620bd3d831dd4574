// Stand-in for the IPC between Mechanical and Workbench: an in-process connection that hands out
// the object Workbench serves.
using System;
using System.Diagnostics;
using Melviren.IPC.Remoting.Common;

namespace Melviren.IPC.Remoting.Common
{
    public interface IConnection
    {
        object Connect(Type type);
    }
}

namespace Melviren.IPC.Remoting.Client
{
    public interface IClientToServerConnection : IConnection
    {
        int ServerProcessId { get; }
        bool IsServerRunningAndConnected();
    }

    public class InProcessConnection : IClientToServerConnection
    {
        private readonly object server;

        // server: what Workbench serves, or null when it serves nothing.
        public InProcessConnection(object server)
        {
            this.server = server;
        }

        public int ServerProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public bool IsServerRunningAndConnected()
        {
            return this.server != null;
        }

        public object Connect(Type type)
        {
            return type.IsInstanceOfType(this.server) ? this.server : null;
        }
    }
}
