/*
 * Forwards parameter events from the DS application object toward the server side. The constructor
 * registers the instance with the manager under SimulationParameterEventHandler and creates four
 * managed delegates. Initialize turns those delegates into native function pointers and adds them
 * to the application object's create, output-changed, remove and CAD-value-changed delegate lists,
 * and Close removes the same pointers. Connect obtains the remote handler proxy from the manager's
 * connection. Static helpers map DS parameter access and type codes to the simulation enums and
 * copy create-parameter event data into CreateParameterArgs.
 */
using Melviren.Meshing.RemoteItf;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melmedex.Common.Interop.MelmedexWB;
using Melmedex.Common.Interop.DSWBApplet;
using Melmedex.Common.Interop.SimulationUIHandlers;

using System;
using System.Runtime.InteropServices;

namespace Melviren.Meshing.AddinHandler
{
    public partial class ParameterEventsHandler : IMeshingAddinHandler
    {
        #region Members

        private const string handlerName = "ParameterEventsHandler";

        /// <summary>
        /// Close uses these to remove exactly the pointers that Initialize added. Each stays zero
        /// until its registration succeeds.
        /// </summary>
        private IntPtr onCreateParameterPtr = IntPtr.Zero;
        private IntPtr onOutputParameterChangedPtr = IntPtr.Zero;
        private IntPtr onRemoveParameterPtr = IntPtr.Zero;
        private IntPtr onCADParameterValueChangedPtr = IntPtr.Zero;
        
        private MeshingAddinMgr simulationAddinMgr;
        private IWB wb;
        private IDSAppObject dsAppObject;
        /// <summary>
        /// Holding the delegates in fields keeps them reachable for as long as native code holds
        /// their function pointers.
        /// </summary>
        private MelvirenDelegateFunc onCreateParameterDelegate;
        private MelvirenDelegateFunc onRemoveParameterDelegate;
        private MelvirenDelegateFunc onOutputParameterChangedDelegate;
        private MelvirenDelegateFunc onCADParameterValueChangedDelegate;
        private ISimulationParameterEventHandlers simulationParameterEventHandlers;
        /// <summary>
        /// Set at the end of Close so repeated calls return at once. Initialize resets it.
        /// </summary>
        private bool closed;
        
        private ISimulationUIMgr simulationUIMgr;
        #endregion Members
        
        #region IMeshingAddinHandler Members

        public ParameterEventsHandler(MeshingAddinMgr mgr)
        {
            // If a handler of this kind is already registered, RegisterHandler returns false and
            // this instance is not stored, so the manager never initializes, connects or closes
            // it.
            mgr.RegisterHandler(Handlers.SimulationParameterEventHandler, this);
            this.simulationAddinMgr = mgr;

            onCreateParameterDelegate += new MelvirenDelegateFunc(OnCreateParameter); 
            onRemoveParameterDelegate += new MelvirenDelegateFunc(OnRemoveParameter);
            onOutputParameterChangedDelegate += new MelvirenDelegateFunc(OnOutputParameterChanged);
            onCADParameterValueChangedDelegate += new MelvirenDelegateFunc(OnCADParameterValueChanged);
        }


        /// <summary>
        /// Returns false without subscribing when the DSApplet is not loaded or its App is not an
        /// IDSAppObject. It also returns false when any registration throws, and in that case the
        /// registrations made before the failure stay in place.
        /// </summary>
        public bool Initialize()
        {
            closed = false;
            this.wb = simulationAddinMgr.WB;
            // This direct cast sits outside the try. A non-null map entry of another type throws
            // InvalidCastException to the caller.
            simulationUIMgr = (ISimulationUIMgr)wb.Session.get_GenericDataMap("SimulationUIHandler");
            IApplet applet = wb.AppletList.get_WBApplet("DSApplet");
            
            if (applet.InMemory == 0)
            {
                return false;
            }

            IWBApplet iwbapplet = applet.Applet;
            dsAppObject = iwbapplet.App as IDSAppObject;

            if (dsAppObject == null)
            {
                return false;
            }
            
            try
            {
                onCreateParameterPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onCreateParameterDelegate);
                (dsAppObject.OnCreateParameter as INoMarshalMelvirenDelegate).AddCFncPtr(onCreateParameterPtr);

                onOutputParameterChangedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onOutputParameterChangedDelegate);
                (dsAppObject.OnOutputParameterChanged as INoMarshalMelvirenDelegate).AddCFncPtr(onOutputParameterChangedPtr);

                onRemoveParameterPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onRemoveParameterDelegate);
                (dsAppObject.OnRemoveParameter as INoMarshalMelvirenDelegate).AddCFncPtr(onRemoveParameterPtr);

                onCADParameterValueChangedPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onCADParameterValueChangedDelegate);
                (dsAppObject.OnCADParameterValueChanged as INoMarshalMelvirenDelegate).AddCFncPtr(onCADParameterValueChangedPtr);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debugger.Log(0, "Error", e.ToString());
                return false;
            }
            
            return true;
        }

        public void Connect()
        {
            // Requests ISimulationEventHandlers but keeps the result only as
            // ISimulationParameterEventHandlers. If the returned proxy is not of that type, "as"
            // yields null and Connect throws.
            simulationParameterEventHandlers = simulationAddinMgr.ClientToServerConnection.Connect(typeof(ISimulationEventHandlers)) as ISimulationParameterEventHandlers;

            if (simulationParameterEventHandlers == null)
            {
                throw new InvalidOperationException("Unable to connect ParameterEventsHandler from Mechanical to Workbench.");
            }
        }

        /// <summary>
        /// Fetches the application object again instead of relying on the field, then removes all
        /// four pointers. Any exception is logged and closed is still set, so a failed removal is
        /// not retried. The early returns for an unloaded applet or a non-IDSAppObject App leave
        /// before closed is set.
        /// </summary>
        public void Close()
        {
            try
            {
                if (closed)
                {
                    return;
                }

                IApplet applet = wb.AppletList.get_WBApplet("DSApplet");

                if (applet.InMemory == 0)
                {
                    return;
                }

                IWBApplet iwbapplet = applet.Applet;
                dsAppObject = iwbapplet.App as IDSAppObject;

                if (dsAppObject == null)
                {
                    return;
                }

                (dsAppObject.OnCreateParameter as INoMarshalMelvirenDelegate).RemoveCFncPtr(onCreateParameterPtr);
                (dsAppObject.OnOutputParameterChanged as INoMarshalMelvirenDelegate).RemoveCFncPtr(onOutputParameterChangedPtr);
                (dsAppObject.OnRemoveParameter as INoMarshalMelvirenDelegate).RemoveCFncPtr(onRemoveParameterPtr);
                (dsAppObject.OnCADParameterValueChanged as INoMarshalMelvirenDelegate).RemoveCFncPtr(onCADParameterValueChangedPtr);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debugger.Log(0, "Error", e.ToString());
            }
            closed = true;
        }

        public void Terminate()
        {
            Close();
        }

        public string Name
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public Type Type
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        #endregion

        #region private

        /// <summary>
        /// Maps DS access codes. Modifiable and UserCreated map to their own values; any other code
        /// falls back to Modifiable.
        /// </summary>
        public static SimulationParameterAccess GetParamAccess(int access)
        {
            if (access == (int)IM.DSUtils.DSParameter.DSParamAccess.DSPA_Modifiable)
            {
                return SimulationParameterAccess.Modifiable;
            }
            else if (access == (int)IM.DSUtils.DSParameter.DSParamAccess.DSPA_UserCreated)
            {
                return SimulationParameterAccess.UserCreated;
            }

            return SimulationParameterAccess.Modifiable;
        }

        /// <summary>
        /// Integer, Real, String and Quantity map one-to-one. Any unrecognized code becomes
        /// Integer.
        /// </summary>
        public static SimulationParameterType GetParamType(int type)
        {
            if (type == (int)IM.DSUtils.DSParameter.DSParamType.DSPT_Integer)
            {
                return SimulationParameterType.Integer;
            }
            else if (type == (int)IM.DSUtils.DSParameter.DSParamType.DSPT_Real)
            {
                return SimulationParameterType.Real;
            }
            else if (type == (int)IM.DSUtils.DSParameter.DSParamType.DSPT_String)
            {
                return SimulationParameterType.String;
            }
            else if (type == (int)IM.DSUtils.DSParameter.DSParamType.DSPT_Quantity)
            {
                return SimulationParameterType.Quantity;
            }

            return SimulationParameterType.Integer;
        }

        #endregion private
    }

    public static class ParamHelper
    {
        /// <summary>
        /// Get CreateParameter args from IMelvirenCreateParameterEventArgs interface obtained from
        /// OnCreateParameter callback.
        /// </summary>
        /// <param name="item">Parameter data.</param>
        /// <returns>CreateParameterArgs</returns>
        public static CreateParameterArgs GetCreateParamArgsFromInterface(IMelvirenCreateParameterEventArgs item)
        {
            // Access and Type are cast directly rather than going through GetParamAccess and
            // GetParamType. Their numeric values carry over unchanged, so a code with no matching
            // enum member becomes an unnamed enum value instead of a default.
            CreateParameterArgs args = new CreateParameterArgs();
            args.access = (SimulationParameterAccess)item.Access;
            args.folderDSId = item.FolderDSId;
            args.id = item.ParamId;
            args.Name = item.Name;
            args.type = (SimulationParameterType)item.Type;
            args.Unit = item.UnitString;
            args.Value = item.Value;
            args.QuantityName = item.QuantityName;
            args.Expression = item.Expression;
            args.ExpressionID = item.ExpressionID;
            args.UnitSystemName = item.UnitSystemName;
            
            return args;
        }

    }
}
