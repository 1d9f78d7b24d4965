/*
 * Builds the install workflow shared by both package kinds. It starts from a named template whose
 * payload holds one choice step, and that step's single Then branch installs the application and
 * ends. Subclasses supply only the If conditions, which GetWorkFlow places into that choice once
 * the template exists. The context passed in is kept and changed: a null SvmTaskData on it is
 * replaced with an empty instance.
 */
using System.Collections.Generic;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Builders.WorkFlows
{
    internal abstract class WorkFlowBuilderBase
    {
        protected readonly WorkFlowContext Context;

        internal WorkFlowBuilderBase(WorkFlowContext context)
        {
            Context = context;
            // This writes back to the caller's context, so later readers of it also see the
            // default task data instead of null.
            Context.SvmTaskData = context.SvmTaskData ?? new SvmTaskData();
        }

        protected abstract List<If> GetConditions();

        internal WorkFlow GetWorkFlow()
        {
            var workFlow = GetWorkFlowTemplate();
            // The conditions are set after the template is built because the choice step they go
            // into exists only once the payload has been created.
            workFlow.Payload.Steps.NameCheck.Choice.If = GetConditions();

            return workFlow;
        }

        internal WorkFlow GetWorkFlowTemplate()
        {
            // The name, for example App_WorkFlow for an application called App, also serves as the
            // description.
            var name = $"{Context.SvmTaskData.ApplicationName}_WorkFlow";
            var workFlow = new WorkFlow
            {
                Name = name,
                Description = name,
                OrganizationGroupUuid = Context.OrganizationUuid,
                ApplicabilityRules = "Applicability Rules",
                Payload = GetPayLoad(),
                Type = "AppSequence",
                DeviceType = "WinRT"
            };

            return workFlow;
        }

        private PayLoad GetPayLoad()
        {
            // Nested initializers without new set properties on objects that PayLoad already
            // holds, so PayLoad itself must create Steps, NameCheck and Choice.
            var payLoad = new PayLoad
            {
                Steps =
                {
                    NameCheck =
                    {
                        Choice =
                        {
                            Then = GetThenValue()
                        }
                    }
                }
            };

            return payLoad;
        }

        private List<Then> GetThenValue()
        {
            var then = new List<Then>
            {
                new Then
                {
                    Name = Context.SvmTaskData.ApplicationName,
                    Type = "Action",
                    Action = GetAction(),
                    End = true
                }
            };

            return then;
        }

        private Action GetAction()
        {
            var action=new Action
            {
                ActionType = "InstallWindowsApplication",
                Parameters = GetParameters()
            };

            return action;
        }

        private Parameters GetParameters()
        {
            // Version is the fixed text latest rather than the task's version, and the product
            // code is a fixed value, not the task data's ProductCode.
            var parameters = new Parameters
            {
                ApplicationName = Context.SvmTaskData.ApplicationName,
                ApplicationIdentifier = Context.ApplicationUuid,
                PackageIdentifier = Context.SvmTaskData.ApplicationUniqueId,
                ProductCode = "{832a1a74-2a24-4a2f-b8ce-811cf38aa608}",
                Version = "latest"
            };

            return parameters;
        }
    }
}
