/*
 * Extension methods on a List<If> that build workflow conditions. Each Add...Condition method
 * fills a fresh list of Rule objects and wraps it in one If of type Resource, with Negation false
 * and And as its connecting operator, then appends that If to the caller's list. An application
 * condition holds one name rule; a file condition holds a path rule and then a version rule; a
 * registry condition holds four rules, two of them from WorkFlowRegistryConditionBuilder. Each
 * call adds exactly one entry, so repeated calls on one list build up several conditions.
 */
using System;
using System.Collections.Generic;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Builders.WorkFlows
{
    internal static class WorkFlowConditionBuilder
    {
        internal static void AddAppExistsCondition(this List<If> conditionsList, WorkFlowContext context)
        {
            List<Rule> rulesList = new List<Rule>();
            // The name rule uses StringContains, so any application whose name includes
            // ApplicationName matches, not only an exact name.
            rulesList.AddNameRule(context.SvmTaskData.ApplicationName);

            If ifObject = new If
            {
                Type = "Resource",
                Resource = "Application",
                Negation = false,
                Rules = rulesList,
                ConnectingOperator = ConnectingOperatorType.And.GetDescription()
            };
            conditionsList.Add(ifObject);
        }

        internal static void AddFileExistsCondition(this List<If> conditionsList, VersionOperatorType type,
            Version version, string path)
        {
            List<Rule> rulesList = new List<Rule>();
            rulesList.AddPathRule(path);
            rulesList.AddVersionRule(type, version);
            If ifObject = new If
            {
                Resource = "File",
                Negation = false,
                Type = "Resource",
                Rules = rulesList,
                ConnectingOperator = ConnectingOperatorType.And.GetDescription()
            };
            conditionsList.Add(ifObject);
        }

        internal static void AddRegistryExistsCondition(this List<If> conditionsList, WorkFlowContext context)
        {
            List<Rule> rulesList = new List<Rule>();
            // The path, name and value rules all get the key path built from the context's
            // ApplicationUniqueId; the type rule between them expects ExpandString.
            rulesList.AddPathRule(context.GetResolvedRegistryPath());
            rulesList.AddNameRule(context.GetResolvedRegistryPath());
            rulesList.AddRegistryTypeRule();
            rulesList.AddRegistryValueRule(context.GetResolvedRegistryPath());
            If ifObject = new If
            {
                Resource = "Registry",
                Negation = false,
                Type = "Resource",
                Rules = rulesList,
                ConnectingOperator = ConnectingOperatorType.And.GetDescription()
            };
            conditionsList.Add(ifObject);
        }

        private static void AddPathRule(this List<Rule> rules, string path)
        {
            Rule rule = new Rule
            {
                Type = "Resource",
                Criteria = new Criteria
                {
                    Property = "Path",
                    Operator = "StringEquals",
                    Value = path
                }
            };
            rules.Add(rule);
        }

        private static void AddVersionRule(this List<Rule> rules, VersionOperatorType type, Version version)
        {
            // version.ToString() throws a NullReferenceException when version is null. For
            // GreaterThanOrEquals and new Version(1, 2, 3), the operator text comes from
            // GetDescription on the enum member and the value is "1.2.3".
            Rule rule = new Rule
            {
                Type = "Resource",
                Criteria = new Criteria
                {
                    Property = "Version",
                    Operator = type.GetDescription(),
                    Value = version.ToString()
                }
            };
            rules.Add(rule);
        }

        private static void AddNameRule(this List<Rule> rules, string name)
        {
            Rule rule = new Rule
            {
                Type = "Resource",
                Criteria = new Criteria
                {
                    Property = "Name",
                    Operator = "StringContains",
                    Value = name
                }
            };
            rules.Add(rule);
        }
    }
}
