/*
 * Parses a task JSON string into SvmTaskData, stamps it with the package file path, and passes it
 * to WorkFlowBuilderFactory to build a WorkFlow.
 */
using WorkSpaceOne.Builders.WorkFlows;
using WorkSpaceOne.Models.SVM_Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkSpaceOne.Models.WorkFlows;

namespace WorkSpaceOne.Helpers
{
  internal static class JsonHelper
  {
    internal static SvmTaskData GetSvmTaskData(string packageFilePath, string svmTaskData)
    {
      var taskData = GetJsonData<SvmTaskData>(svmTaskData);
      // If deserialization failed, taskData is null here and this assignment throws
      // NullReferenceException.
      taskData.PackageFilePath = packageFilePath;
      return taskData;
    }

    internal static WorkFlow GetWorkFlow(SvmTaskData data)
    {
      return WorkFlowBuilderFactory.GetWorkFlow(new WorkFlowContext { SvmTaskData = data });
    }

    /// <summary>
    /// With a node name, the whole string is parsed and only that top-level property is converted;
    /// a parse error, a missing node or a conversion error yields default(T), which is null for
    /// classes.
    /// </summary>
    internal static T GetJsonData<T>(string packageJson, string jsonNode = "")
    {
      try
      {
        return string.IsNullOrEmpty(jsonNode)
          ? JsonConvert.DeserializeObject<T>(packageJson)
          : JObject.Parse(packageJson).GetValue(jsonNode).ToObject<T>();
      }
      catch (System.Exception)
      {
        return default(T);
      }
    }
  }
}
