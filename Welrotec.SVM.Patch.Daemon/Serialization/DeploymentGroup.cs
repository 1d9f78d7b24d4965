using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
	/// <summary> Object definition for an F1 target group associated with a server and object </summary>
	public struct DeploymentGroup
	{
		/// <summary>
		/// Fields map to snake_case JSON keys; rename fields freely but keep the attribute names.
		/// </summary>
		[JsonProperty("server_id")]
		public string ServerId;
		[JsonProperty("group_id")]
		public string GroupId;
	}
}
