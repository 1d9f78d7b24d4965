/*
 * Holds publish_package task payloads that the WorkSpaceOne builder tests feed to
 * BuildWorkSpaceOneAppData. VpmMsi describes a 64-bit MSI with product code, uninstall string and
 * special handlers. SpsExe describes an executable without vpm_id or product code whose two
 * package paths use different csidls. It takes publish_type so that one payload serves both the
 * install and the uninstall case.
 */
namespace Welrotec.Tests
{
	/// <summary>SVM publish_package task data, as the daemon hands it to 004 (PublishPackageTaskData serialized).</summary>
	static class SvmTasks
	{
		/// <summary>
		/// The tests read back these fields: base_product_name as the app name and package_id as
		/// the unique id. vpm_id appears inside the bundle id, product_code serves as build version
		/// and MSI criterion, and patched_version is split into major and minor for the file
		/// criterion.
		/// </summary>
		internal const string VpmMsi = @"{
			""server_id"": ""ws1"", ""url"": ""http://svm.example/packages/7z2301-x64.msi"", ""filename"": ""7z2301-x64.msi"",
			""sha1"": ""1d0b5d1d8f2a3b0d6bd3b0f3c9b3b1c2f1e0d9a8"", ""package_name"": ""7-Zip 23.01 (x64)"",
			""package_description"": ""7-Zip update"", ""package_arguments"": ""/qn ALLUSERS=1"",
			""uninstall_string"": ""msiexec.exe /x {23170F69-40C1-2702-2301-000001000000} /qn"",
			""package_paths"": [ { ""path_data"": ""\\7-Zip\\7z.exe"", ""csidls"": [ 38 ], ""regsz"": { ""key"": null, ""value"": null, ""key64"": null } } ],
			""package_system"": ""only64"", ""special_handlers"": [ 1, 3 ], ""secunia_custom_naming"": false, ""always_installable"": false,
			""product_id"": ""4711"", ""package_id"": ""6f1c2b7e-4a0d-4c55-9a43-0b8f1d2e3c4a"", ""vpm_id"": ""1017"", ""template_id"": ""88"",
			""wizard_id"": ""3"", ""product_code"": ""{23170F69-40C1-2702-2301-000001000000}"",
			""upgrade_code"": ""{23170F69-40C1-2702-0000-000004000000}"", ""product_name"": ""7-Zip 23.x"", ""base_product_name"": ""7-Zip"",
			""vendor_name"": ""Igor Pavlov"", ""architecture"": ""only64"", ""patched_version"": ""23.1.0.0"", ""special_version"": """",
			""minimum_version"": """", ""special_minimum_version"": """", ""criticality"": 2, ""publish_type"": 0, ""primary_language"": 1033
		}";

		/// <summary>An SPS package (no vpm_id); the daemon omits special_handlers when there are none.</summary>
		internal static string SpsExe(int publishType) => @"{
			""server_id"": ""ws1"", ""url"": ""http://svm.example/packages/sps.exe"", ""filename"": ""sps.exe"",
			""sha1"": ""0a1b2c3d4e5f60718293a4b5c6d7e8f901234567"", ""package_name"": ""Mozilla Firefox 120.0.1"",
			""package_arguments"": """", ""package_paths"": [
				{ ""path_data"": ""\\Mozilla Firefox\\firefox.exe"", ""csidls"": [ 38 ] },
				{ ""path_data"": ""\\Mozilla Firefox\\firefox.exe"", ""csidls"": [ 42 ] } ],
			""package_system"": ""both32and64"", ""secunia_custom_naming"": true, ""always_installable"": true,
			""product_id"": ""2520"", ""package_id"": ""b2d4e6f8-1a3c-4e5f-8a9b-c0d1e2f3a4b5"", ""vpm_id"": null,
			""product_code"": null, ""upgrade_code"": null, ""product_name"": ""Mozilla Firefox 120.x"",
			""base_product_name"": ""Mozilla Firefox"", ""vendor_name"": ""Mozilla Foundation"", ""architecture"": ""both32and64"",
			""patched_version"": ""120.0.1.0"", ""special_version"": """", ""minimum_version"": ""100.0"", ""special_minimum_version"": """",
			""criticality"": 0, ""primary_language"": 1033, ""publish_type"": " + publishType + "}";
	}
}
