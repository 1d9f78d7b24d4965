/*
 * Small JSON and validation helpers built on Newtonsoft.Json and reflection, used by the request
 * code and by the package property validator.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WorkSpaceOnePublisher.Helpers
{
    internal static class Utilities
    {
        /// <summary>
        /// With no node name, the whole string is deserialized to T. Otherwise the string is parsed
        /// as an object and only the named top-level child, such as "SupportedModels", is
        /// converted.
        /// </summary>
        internal static T GetJsonData<T>(string packageJson, string jsonNode = "")
        {
            if (IsNullOrEmpty(jsonNode))
            {
                return JsonConvert.DeserializeObject<T>(packageJson);
            }
            else
            {
                JObject json = JObject.Parse(packageJson);
                return json[jsonNode].ToObject<T>();
            }
        }

        /// <summary>
        /// Reads every public property of the runtime type and throws a single exception naming all
        /// properties whose value is null or renders as an empty string. For example, a blank
        /// ApplicationName and a null PushMode are listed together.
        /// </summary>
        internal static void HasValidData<T>(T data)
        {
            List<PropertyInfo> emptyProperties = data.GetType().GetProperties().
                Where(property => IsNullOrEmpty(property.GetValue(data)?.ToString())).ToList();
            if (emptyProperties.Any())
            {
                throw new WorkspaceOnePublisherException("Invalid Workspace ONE application details. The following properties cannot be empty: " + string.Join(", ", emptyProperties.Select(property => property.Name)));
            }
        }

        /// <summary>
        /// Re-serializes JSON with indentation for logging; text that fails to parse is returned
        /// unchanged.
        /// </summary>
        public static string FormatJsonString(string data)
        {
            try
            {
                dynamic parsedJson = JsonConvert.DeserializeObject(data);
                return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
            }
            catch (Exception)
            {
            }

            return data;
        }

        internal static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
