using System.Collections.Generic;
using System.Linq;
using Microsoft.UpdateServices.Administration;

namespace Welrotec.SVM.Patch.Daemon.WsusExtensions
{
    /// <summary> Typed views of WSUS's non-generic collections </summary>
    internal static class WsusCollectionExtensions
    {
        /// <summary>
        /// These are lazy wrappers. The WSUS collection is read when enumerated, and Cast fails
        /// only at that point if an element lacks the interface.
        /// </summary>
        public static IEnumerable<IComputerTargetGroup> AsEnum(this ComputerTargetGroupCollection c) => c.Cast<IComputerTargetGroup>();

        public static IEnumerable<IComputerTarget> AsEnum(this ComputerTargetCollection c) => c.Cast<IComputerTarget>();

        public static IEnumerable<IUpdate> AsEnum(this UpdateCollection c) => c.Cast<IUpdate>();

        public static IEnumerable<IUpdateSummary> AsEnum(this UpdateSummaryCollection c) => c.Cast<IUpdateSummary>();

        public static IEnumerable<IUpdateApproval> AsEnum(this UpdateApprovalCollection c) => c.Cast<IUpdateApproval>();

        /// <summary> True when the update has an Install approval for the group </summary>
        public static bool IsApprovedFor(this IUpdate update, IComputerTargetGroup group) =>
            update.GetUpdateApprovals(group).AsEnum().Any(a => a.Action == UpdateApprovalAction.Install);
    }
}
