// Stand-in for Mechanical's interop: its string table (read from a plain XML file) and its
// script object, whose message box is written to the console here.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Melmedex.Common.Interop.WBUtils
{
    public interface IWBStringTable
    {
        void Load(string path);
        string get_String(string id);
    }

    public interface IWBScript
    {
        void Out(string message, bool interactive, string caption, object buttons, int hWnd);
    }

    public class WBStringTable : IWBStringTable
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public void Load(string path)
        {
            foreach (XElement entry in XDocument.Load(path).Root.Elements("string"))
            {
                this.strings[(string)entry.Attribute("id")] = entry.Value;
            }
        }

        public string get_String(string id)
        {
            return this.strings[id];
        }
    }

    public class WBScript : IWBScript
    {
        public void Out(string message, bool interactive, string caption, object buttons, int hWnd)
        {
            Console.WriteLine(caption + ": " + message);
        }
    }
}
