/*
 * Registry-specific rules used by WorkFlowConditionBuilder.AddRegistryExistsCondition, and the
 * lookup that builds an application's registry key path. Unlike the path, name and version rules,
 * these two rules set And as their own connecting operator.
 */
using System.Collections.Generic;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Builders.WorkFlows
{
    internal static class WorkFlowRegistryConditionBuilder
    {
        internal static void AddRegistryTypeRule(this List<Rule> rules)
        {
            Rule rule = new Rule
            {
                Type = "Resource",
                ConnectingOperator = ConnectingOperatorType.And.GetDescription(),
                Criteria = new Criteria
                {
                    Property = "Type",
                    Operator = "StringEquals",
                    Value = "ExpandString"
                }
            };
            rules.Add(rule);
        }

        internal static void AddRegistryValueRule(this List<Rule> rules, string registryValue)
        {
            Rule rule = new Rule
            {
                Type = "Resource",
                ConnectingOperator = ConnectingOperatorType.And.GetDescription(),
                Criteria = new Criteria
                {
                    Property = "Value",
                    Operator = "StringContains",
                    Value = registryValue
                }
            };
            rules.Add(rule);
        }

        /// <summary>
        /// Fills the {0} placeholder of RegistryPathTemplate with ApplicationUniqueId, so the id
        /// becomes the last segment of the key path; string.Format turns a null id into an empty
        /// segment.
        /// </summary>
        internal static string GetResolvedRegistryPath(this WorkFlowContext context) =>
            string.Format(Constants.RegistryPathTemplate, context.SvmTaskData.ApplicationUniqueId);
    }
}
