/*
 * Description texts supply the ConnectingOperator strings set on If and Rule objects.
 */
using System.ComponentModel;

namespace WorkSpaceOne.Enums
{
    public enum ConnectingOperatorType
    {
        [Description("And")]
        And,
        [Description("Or")]
        Or
    }
}
