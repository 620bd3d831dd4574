/*
 * Forwards the host's parameter events to Workbench's ISimulationParameterEventHandlers. Each
 * handler casts args to the matching event-args interface. On a match it copies the values it
 * needs into locals, or into a CreateParameterArgs, and queues the call through the one-argument
 * NotifyWB2. That NotifyWB2 reads simulationParameterEventHandlers and hands the call to
 * simulationAddinMgr's serialized callback queue. Args of another type and a missing handler both
 * lead to nothing being sent, and every handler returns 0.
 */
using Melviren.Meshing.RemoteItf;
using Melmedex.Common.Interop.MelvirenCoreObjects;

using System;

namespace Melviren.Meshing.AddinHandler
{
    public partial class ParameterEventsHandler
    {
        #region Parameter event handlers

        public int OnCreateParameter(object sender, object args)
        {
            // Null args, or args that are not create-parameter args, are ignored with no
            // notification and still return 0.
            IMelvirenCreateParameterEventArgs createArgs = args as IMelvirenCreateParameterEventArgs;
            if (createArgs != null)
            {
                // The conversion runs here, before queuing, so the queued lambda captures only its
                // result and never reads createArgs.
                CreateParameterArgs parameter = ParamHelper.GetCreateParamArgsFromInterface(createArgs);
                NotifyWB2(wb2 => wb2.OnCreateParameter(parameter));
            }
            return 0;
        }

        public int OnRemoveParameter(object sender, object args)
        {
            // The id and value are read for every parameter event; this handler passes on only the
            // id.
            return NotifyWB2(args, (wb2, paramId, value) => wb2.OnRemoveParameter(paramId));
        }

        public int OnOutputParameterChanged(object sender, object args)
        {
            return NotifyWB2(args, (wb2, paramId, value) => wb2.OnOutputParameterChanged(paramId, value));
        }

        public int OnCADParameterValueChanged(object sender, object args)
        {
            return NotifyWB2(args, (wb2, paramId, value) => wb2.OnCADParameterValueChanged(paramId, value));
        }

        /// <summary>
        /// Hand WB2 the parameter's id and value, read from the host's parameter event args.
        /// </summary>
        private int NotifyWB2(object args, Action<ISimulationParameterEventHandlers, int, string> notify)
        {
            IMelvirenParameterEventArgs paramArgs = args as IMelvirenParameterEventArgs;
            if (paramArgs != null)
            {
                // Copied into locals before queuing so the queued lambda captures plain values
                // instead of paramArgs.
                int paramId = paramArgs.ParamId;
                string value = paramArgs.Value;
                NotifyWB2(wb2 => notify(wb2, paramId, value));
            }
            return 0;
        }

        /// <summary>
        /// Queue a call to WB2 on the serialized callback queue; nothing is sent while not connected.
        /// </summary>
        private void NotifyWB2(Action<ISimulationParameterEventHandlers> notify)
        {
            // The field is read once into a local so the null check and the queued delegate use
            // the same handler.
            ISimulationParameterEventHandlers wb2 = simulationParameterEventHandlers;
            if (wb2 != null)
            {
                simulationAddinMgr.ExecuteAsynchronousSerializedCallback(
                    delegate { notify(wb2); }, null, null);
            }
        }

        #endregion
    }
}
