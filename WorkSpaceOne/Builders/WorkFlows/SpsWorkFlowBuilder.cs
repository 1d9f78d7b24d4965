/*
 * Supplies the workflow conditions for a non-VPM package. A registry-exists check comes first,
 * then two file checks for each resolved path: one for at least MinimumVersion and one for below
 * ApplicationVersion. Paths are resolved here without deduplication, so a repeated path adds its
 * pair twice. The base class builds the rest of the workflow and places this list in its choice
 * step.
 */
using System.Collections.Generic;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Builders.WorkFlows
{
    internal class SpsWorkFlowBuilder : WorkFlowBuilderBase
    {
        internal SpsWorkFlowBuilder(WorkFlowContext context)
            : base(context)
        {
        }

        protected override List<If> GetConditions()
        {
            //Reading version and the paths to check whether existing app is already latest and if so we should not install the app

            var version = Context.SvmTaskData.ApplicationVersion;
            var minimumVersion = Context.SvmTaskData.MinimumVersion;
            var paths = Context.SvmTaskData.PackagePaths.GetResolvedPackagePaths();
            var conditions = new List<If>();
            WorkFlowConditionBuilder.AddRegistryExistsCondition(conditions, Context);

            foreach (var path in paths)
            {
                WorkFlowConditionBuilder.AddFileExistsCondition(conditions,
                    VersionOperatorType.GreaterThanOrEquals, minimumVersion, path);
                WorkFlowConditionBuilder.AddFileExistsCondition(conditions,
                    VersionOperatorType.LessThan, version, path);
            }

            return conditions;
        }
    }
}
