/*
 * AddVersionRule turns a member into a Criteria Operator through GetDescription; the texts carry a
 * Version prefix, e.g. VersionGreaterThanEquals for GreaterThanOrEquals.
 */
using System.ComponentModel;

namespace WorkSpaceOne.Enums
{
    internal enum VersionOperatorType
    {
        [Description("VersionEquals")]
        Equals,
        [Description("VersionNotEqualTo")]
        NotEqualTo,
        [Description("VersionGreaterThan")]
        GreaterThan,
        [Description("VersionLessThan")]
        LessThan,
        [Description("VersionGreaterThanEquals")]
        GreaterThanOrEquals,
        [Description("VersionLessThanEquals")]
        LessThanOrEquals
    }
}
