/*
 * Any comes first, so it is the zero default; descriptions match member names.
 */
using System.ComponentModel;

namespace WorkSpaceOne.Enums
{
    internal enum VersionConditionType
    {
        [Description("Any")]
        Any,
        [Description("EqualTo")]
        EqualTo,
        [Description("GreaterThan")]
        GreaterThan,
        [Description("LessThan")]
        LessThan
    }
}
