// Stand-in for the WSUS administration API's collections: non-generic, CollectionBase-derived, filled by the stand-in.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Unlike the WSUS collections, which have public constructors and typed Add and indexer
    /// members, these are built only inside this assembly and offer just CollectionBase's untyped
    /// members.
    /// </summary>
    public abstract class WsusCollection<T> : CollectionBase
    {
        internal WsusCollection(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                List.Add(item);
            }
        }
    }

    public class ComputerTargetGroupCollection : WsusCollection<IComputerTargetGroup>
    {
        internal ComputerTargetGroupCollection(IEnumerable<IComputerTargetGroup> items) : base(items) { }
    }

    public class ComputerTargetCollection : WsusCollection<IComputerTarget>
    {
        internal ComputerTargetCollection(IEnumerable<IComputerTarget> items) : base(items) { }
    }

    public class UpdateCollection : WsusCollection<IUpdate>
    {
        internal UpdateCollection(IEnumerable<IUpdate> items) : base(items) { }
    }

    public class UpdateSummaryCollection : WsusCollection<IUpdateSummary>
    {
        internal UpdateSummaryCollection(IEnumerable<IUpdateSummary> items) : base(items) { }
    }

    public class UpdateApprovalCollection : WsusCollection<IUpdateApproval>
    {
        internal UpdateApprovalCollection(IEnumerable<IUpdateApproval> items) : base(items) { }
    }

    public class UpdateInstallationInfoCollection : WsusCollection<IUpdateInstallationInfo>
    {
        internal UpdateInstallationInfoCollection(IEnumerable<IUpdateInstallationInfo> items) : base(items) { }
    }
}
