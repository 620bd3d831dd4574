// Stand-ins for Mechanical's libraries: its trace switches, the busy exceptions of its command
// framework and its parameter codes.
using System;

namespace Melviren.Common.Utilities
{
    public static class TraceHelper
    {
        public static bool Error = true;
    }
}

namespace Ansys.Core.Commands
{
    public class FrameworkBusyException : Exception
    {
    }

    public class ApplicationBusyException : Exception
    {
    }
}

namespace IM.DSUtils.DSParameter
{
    public enum DSParamAccess
    {
        DSPA_Modifiable = 0,
        DSPA_UserCreated = 1
    }

    public enum DSParamType
    {
        DSPT_Integer = 0,
        DSPT_Real = 1,
        DSPT_String = 2,
        DSPT_Quantity = 3
    }
}
