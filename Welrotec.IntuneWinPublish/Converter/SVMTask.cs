/*
 * Maps the task_id, task_type and data keys of a JSON task onto properties through Newtonsoft
 * attributes.
 */
using Newtonsoft.Json;
using System;

namespace Welrotec.IntuneWinPublish.Converter
{
    public class SVMTask
    {

        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("task_type")]
        public string TaskType { get; set; }

        [JsonProperty("data")]
        public SvmData SvmData { get; set; }
    }
}
