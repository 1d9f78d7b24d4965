/*
 * An extension that builds a workflow for a context, choosing the non-VPM or VPM builder by the
 * task data's flag.
 */
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Builders.WorkFlows
{
    internal static class WorkFlowBuilderFactory
    {
        internal static WorkFlow GetWorkFlow(this WorkFlowContext context)
        {
            // SvmTaskData is read here before the builder's null fallback runs, so it must already
            // be set.
            if (!context.SvmTaskData.IsVpmPackage)
            {
                return new SpsWorkFlowBuilder(context).GetWorkFlow();
            }

            return new VpmWorkFlowBuilder(context).GetWorkFlow();
        }
    }
}
