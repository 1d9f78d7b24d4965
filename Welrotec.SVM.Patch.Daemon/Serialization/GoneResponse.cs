/*
 * Maps a JSON error body; requires_version is parsed into a Version by VersionConverter.
 */
using System;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon.Serialization
{
	public struct GoneResponse
	{
		[JsonProperty("error")]
		public string Error;
		[JsonProperty("requires_version"), JsonConverter(typeof(Newtonsoft.Json.Converters.VersionConverter))]
		public Version RequiresVersion;
	}
}
