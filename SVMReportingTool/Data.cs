/*
 * Declares an empty abstract base class that has no members.
 */
namespace SVMReportingTool
{
    abstract class Data
    {
    }
}
