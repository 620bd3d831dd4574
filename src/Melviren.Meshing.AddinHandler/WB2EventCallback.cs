/*
 * Declares one delegate type for callbacks receiving a sender and EventArgs.
 */
#region  --- using statements

using System;

#endregion

namespace Melviren.Meshing.AddinHandler
{

#region Delegates
    /// <summary>
    /// It has the same signature as EventHandler but is a distinct type, so the two don't convert
    /// implicitly.
    /// </summary>
    public delegate void WB2EventCallback(object sender, EventArgs args);
#endregion

}
