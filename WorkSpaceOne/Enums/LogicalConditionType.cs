/*
 * Descriptions are uppercase; End comes first, so it is the zero default.
 */
using System.ComponentModel;

namespace WorkSpaceOne.Enums
{
    internal enum LogicalConditionType
    {
        [Description("END")]
        End,
        [Description("AND")]
        And,
        [Description("OR")]
        Or
    }
}
