/*
 * Defines task statuses and task types, giving each serialized member its wire string through an
 * EnumMember attribute.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
	public enum DaemonTaskStatus
	{
		/// <summary>
		/// The pending state is the zero value, so default(DaemonTaskStatus) is None.
		/// </summary>
		[EnumMember(Value = "pending")]
		None = 0,
		[EnumMember(Value = "success")]
		Complete = 1,
		[EnumMember(Value = "failed")]
		Failed = 2,
	}

	public enum TaskType
	{
		/// <summary>
		/// Unknown has no EnumMember string and is the zero default for an unset type.
		/// </summary>
		Unknown = 0,
		[EnumMember(Value = "update_daemon")]
		UpdateDaemon = 1,
		[EnumMember(Value = "get_groups")]
		GetGroups = 2,
		[EnumMember(Value = "publish_package")]
		PublishPackage = 3,
		[EnumMember(Value = "approve_package")]
		ApprovePackage = 4,
		[EnumMember(Value = "get_info_package")]
		GetInfoPackage = 5,
		[EnumMember(Value = "get_info_all_packages")]
		GetInfoAllPackages = 6,
		/// <summary>
		/// The wire string differs from the member name.
		/// </summary>
		[EnumMember(Value = "agent_update")]
		DeployAgent = 7,
		[EnumMember(Value = "delete_package")]
		DeletePackage = 8,
		[EnumMember(Value = "sign_package")]
		SignPackage = 9,
	}
}
