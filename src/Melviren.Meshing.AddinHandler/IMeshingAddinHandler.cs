/*
 * Contract for add-in handlers: Initialize and Connect set up, Close or Terminate tear down.
 */
namespace Melviren.Meshing.AddinHandler
{
    using System;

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
