using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
    /// <summary> One task of the SVM check-in reply; Data is handed to the work item that runs it </summary>
    public class TaskResponse
    {
        [JsonProperty("task_id")]
        public string TaskId;

        [JsonProperty("task_type")]
        [JsonConverter(typeof(TaskTypeConverter))]
        public TaskType TaskType;

        /// <summary>
        /// Left as a raw JToken because each task type has its own data shape.
        /// </summary>
        [JsonProperty("data")]
        public JToken Data;
    }

    /// <summary> The SVM check-in reply </summary>
    public class TasksResponse
    {
        [JsonProperty("success")]
        public bool Success;

        [JsonProperty("error")]
        public int Error;

        [JsonProperty("message")]
        public string Message;

        /// <summary>
        /// Initialized so that a reply with no "tasks" member gives an empty list; an explicit null
        /// still replaces it.
        /// </summary>
        [JsonProperty("tasks")]
        public List<TaskResponse> Tasks = new List<TaskResponse>();
    }

    public class AuthRequest
    {
        [JsonProperty("guid")]
        public string MachineGuid;

        [JsonProperty("name")]
        public string DaemonName;

        public AuthRequest(string machineGuid, string daemonName)
        {
            MachineGuid = machineGuid;
            DaemonName = daemonName;
        }
    }

    public class AuthResponse
    {
        [JsonProperty("refresh_token")]
        public string RefreshToken;

        [JsonProperty("temp_token")]
        public string TempToken;

        [JsonProperty("daemon_id")]
        public string DaemonId;
    }

    /// <summary> Task types this daemon does not know read as TaskType.Unknown, so the task is reported instead of failing the check-in </summary>
    class TaskTypeConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // StringEnumConverter throws JsonSerializationException for a name it does not know;
            // that task then reads as Unknown.
            try { return base.ReadJson(reader, objectType, existingValue, serializer); }
            catch (JsonSerializationException) { return TaskType.Unknown; }
        }
    }
}
