// Stand-in for Mechanical's interop: the Workbench session object (IWB), its applet list,
// its session data and the DS applet. Plain objects that the host (example, tests) builds.
using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.WBUtils;

namespace Melmedex.Common.Interop.MelmedexWB
{
    public interface IWB
    {
        WBAppletList AppletList { get; }
        WBSession Session { get; }
        bool NinjaMode { get; }
        bool Hidden { get; }
        int hWnd { get; }
        void FileExit();
        void WB2HasExited();
        string get_InstallDir(string appletName);
    }

    public interface IApplet
    {
        int InMemory { get; }
        IWBApplet Applet { get; }
        object StringTable { get; }
    }

    public interface IWBApplet
    {
        object App { get; }
    }

    public class WB : IWB
    {
        public bool ExitRequested;
        public bool WB2Exited;

        public WB(DSApplet dsApplet)
        {
            this.AppletList.Applets["DSApplet"] = dsApplet;
        }

        // The install folder holds xml/dsstringtable.xml.
        public static string InstallDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public WBAppletList AppletList { get; } = new WBAppletList();
        public WBSession Session { get; } = new WBSession();
        public bool NinjaMode { get; set; }
        public bool Hidden { get; set; }
        public int hWnd { get; set; }

        public void FileExit()
        {
            this.ExitRequested = true;
        }

        public void WB2HasExited()
        {
            this.WB2Exited = true;
        }

        public string get_InstallDir(string appletName)
        {
            return InstallDir;
        }
    }

    public class WBAppletList
    {
        public readonly Dictionary<string, IApplet> Applets = new Dictionary<string, IApplet>();

        public IApplet get_WBApplet(string name)
        {
            return this.Applets[name];
        }
    }

    public class WBSession
    {
        public readonly Dictionary<string, object> GenericData = new Dictionary<string, object>();

        public object get_GenericDataMap(string key)
        {
            object value;
            this.GenericData.TryGetValue(key, out value);
            return value;
        }
    }

    public class DSApplet : IApplet, IWBApplet
    {
        public DSApplet(DSAppObject app)
        {
            this.App = app;
            WBStringTable stringTable = new WBStringTable();
            stringTable.Load(Path.Combine(WB.InstallDir, "xml", "dsstringtable.xml"));
            this.StringTable = stringTable;
        }

        public int InMemory { get; set; } = 1;
        public object App { get; }
        public object StringTable { get; }

        public IWBApplet Applet
        {
            get { return this; }
        }
    }
}
