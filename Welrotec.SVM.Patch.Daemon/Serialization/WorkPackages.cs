/*
 * Defines JSON-mapped structures and enums for package work: registry values, extra packages with
 * their source, hash and local path, package types and architectures, and scripts tagged with
 * their language.
 */
using Newtonsoft.Json;
using System;
using System.Dynamic;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
	[JsonObject]
	public struct RegistryValue
	{
		[JsonProperty("key")]
		public string Key;
		[JsonProperty("value")]
		public string Value;
		/// <summary>
		/// Nullable, so a missing key64 field stays null rather than becoming false.
		/// </summary>
		[JsonProperty("key64")]
		public bool? Key64;
	}

	[JsonObject]
	public struct AdditionalPackage
	{
		[JsonProperty("url")]
		public Uri PackageUri;
		[JsonProperty("filename")]
		public string PackageFilename;
		[JsonProperty("sha1")]
		public string PackageSha1Hash;
		[JsonProperty("local_path")]
		public string PackageLocalPath;
	}

	public enum SpsPackageType
	{
		Install         = 0,
		Uninstall       = 1,
		Custom          = 2,
		AgentDeployment = 3,
		/// <summary>
		/// Unknown is -1, outside the 0 to 3 range of the named package types.
		/// </summary>
		Unknown         = -1,
	}

	public enum SpsPackageArchitecture
	{
		only32 = 0,
		only64 = 1,
		both32and64 = 2,
		unknown = 3,
	}

	public enum SpsScriptType
	{
		vbs = 0,
		js = 1,
		ps1 = 2,
	}

	[JsonObject]
	public struct SpsScript
	{
		/// <summary>
		/// StringEnumConverter writes the script type by name, such as "ps1", instead of its
		/// number.
		/// </summary>
		[JsonProperty("type"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public SpsScriptType Type;
		[JsonProperty("script")]
		public string Script;
	}
}
