/*
 * Maps one JSON task entry, pairing its id and type strings with its nested data object parsed as
 * SvmTaskData.
 */
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.SVM_Models
{
  public class SvmTask
  {
    [JsonProperty("task_id")]
    public string TaskId { get; set; }

    [JsonProperty("task_type")]
    public string TaskType { get; set; }

    [JsonProperty("data")]
    public SvmTaskData SvmTaskData { get; set; }
  }
}
