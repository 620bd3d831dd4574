/*
 * Tests for ParameterEventsHandler: parameter events fired on the stub application are expected to
 * reach the stub WB2, whose Parameters dictionary holds each created parameter by id. They check
 * that creation copies every field, that output and CAD value changes update the stored value, and
 * that removal drops the entry. They also check the static maps from DS access and type codes to
 * the simulation enums.
 */
using IM.DSUtils.DSParameter;
using Melmedex.Common.Interop.MelvirenCoreObjects;
using Melviren.Meshing.RemoteItf;
using Xunit;

namespace Melviren.Meshing.AddinHandler.Tests
{
    public class ParameterEventsHandlerTests
    {
        /// <summary>
        /// Sets only the id and value; the other fields keep their defaults.
        /// </summary>
        private static void Create(Host host, int paramId, string value)
        {
            host.App.OnCreateParameter.Fire(host.App, new MelvirenParameterEventArgs { ParamId = paramId, Value = value });
        }

        [Fact]
        public void CreatedParameterAppearsInWorkbenchWithEveryField()
        {
            using (Host host = new Host())
            {
                // Each field gets a distinct value, so a field copied into the wrong place would
                // fail the comparison.
                host.App.OnCreateParameter.Fire(host.App, new MelvirenParameterEventArgs
                {
                    ParamId = 3, Name = "Element Size", UnitString = "mm", Value = "2.5", QuantityName = "Length",
                    Expression = "2.5 [mm]", ExpressionID = 12, UnitSystemName = "Metric (mm, kg, N, s)",
                    FolderDSId = 40, Access = (int)DSParamAccess.DSPA_UserCreated, Type = (int)DSParamType.DSPT_Quantity
                });

                // The stub's indexer throws KeyNotFoundException if no parameter 3 arrived.
                CreateParameterArgs created = host.Flush().Parameters[3];
                // Boxed values are compared with Equals, so FolderDSId 40 must be expected as 40u,
                // since a boxed int 40 does not equal a boxed uint 40. Access and type go in as DS
                // codes and are expected back as simulation enums.
                Assert.Equal(new object[]
                {
                    3, "Element Size", "mm", "2.5", "Length", "2.5 [mm]", 12, "Metric (mm, kg, N, s)", 40u,
                    SimulationParameterAccess.UserCreated, SimulationParameterType.Quantity
                }, new object[]
                {
                    created.id, created.Name, created.Unit, created.Value, created.QuantityName, created.Expression,
                    created.ExpressionID, created.UnitSystemName, created.folderDSId, created.access, created.type
                });
            }
        }

        [Fact]
        public void RemovedAndChangedParametersAreMirroredInWorkbench()
        {
            using (Host host = new Host())
            {
                // Both parameters exist before any change, because the stub's change methods index
                // the dictionary and throw for an unknown id.
                Create(host, 1, "1");
                Create(host, 2, "2");
                host.App.OnOutputParameterChanged.Fire(host.App, new MelvirenParameterEventArgs { ParamId = 1, Value = "5" });
                // Array elements are evaluated left to right, so Flush runs before parameter 2 is
                // read. Parameter 2 keeps "2", which shows that the change touched only id 1.
                Assert.Equal(new[] { "5", "2" }, new[] { host.Flush().Parameters[1].Value, host.Workbench.Parameters[2].Value });

                host.App.OnCADParameterValueChanged.Fire(host.App, new MelvirenParameterEventArgs { ParamId = 2, Value = "7" });
                host.App.OnRemoveParameter.Fire(host.App, new MelvirenParameterEventArgs { ParamId = 1 });

                // Only id 2 remains, and it holds the CAD value "7".
                Assert.Equal(new[] { 2 }, host.Flush().Parameters.Keys);
                Assert.Equal("7", host.Workbench.Parameters[2].Value);
            }
        }

        [Fact]
        public void ParamAccessAndTypeMapEachDSCode()
        {
            // No Host is needed, because both maps are static.
            Assert.Equal(SimulationParameterAccess.Modifiable, ParameterEventsHandler.GetParamAccess((int)DSParamAccess.DSPA_Modifiable));
            Assert.Equal(SimulationParameterAccess.UserCreated, ParameterEventsHandler.GetParamAccess((int)DSParamAccess.DSPA_UserCreated));
            // For 99 the expected result is the same as for DSPA_Modifiable, as it is for
            // DSPT_Integer below.
            Assert.Equal(SimulationParameterAccess.Modifiable, ParameterEventsHandler.GetParamAccess(99));
            Assert.Equal(SimulationParameterType.Integer, ParameterEventsHandler.GetParamType((int)DSParamType.DSPT_Integer));
            Assert.Equal(SimulationParameterType.Real, ParameterEventsHandler.GetParamType((int)DSParamType.DSPT_Real));
            Assert.Equal(SimulationParameterType.String, ParameterEventsHandler.GetParamType((int)DSParamType.DSPT_String));
            Assert.Equal(SimulationParameterType.Quantity, ParameterEventsHandler.GetParamType((int)DSParamType.DSPT_Quantity));
            Assert.Equal(SimulationParameterType.Integer, ParameterEventsHandler.GetParamType(99));
        }
    }
}
