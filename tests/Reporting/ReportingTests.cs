/*
 * Checks that Device, Product and HostProduct each load one SVM JSON object through Init and
 * render it through ToString as a single CSV row. String fields are expected in double quotes,
 * while numbers, versions, states and dates are expected bare. The columns follow a fixed order
 * that differs from the JSON order.
 */
using Newtonsoft.Json.Linq;
using SVMReportingTool;
using Xunit;

namespace Welrotec.Tests
{
	public class ReportingTests
	{
		[Fact]
		public void Device_product_and_host_product_are_read_from_svm_json_and_written_as_csv_rows()
		{
			var device = new Device();
			device.Init("partition-1", JObject.Parse(@"{""nsi_device_id"": 42, ""host_name"": ""PC-01.example.local"", ""score"": 9,
				""num_insecure"": 1, ""num_eol"": 0, ""num_patched"": 37, ""num_installations"": 38, ""group_name"": ""Workstations"",
				""software_inspector_id"": 7, ""updated"": ""2026-12-01 10:00"", ""software_inspector_version"": ""7.6.0.1""}"));
			Assert.Equal("\"partition-1\",42,\"PC-01.example.local\",9,1,0,37,38,\"Workstations\",7,\"2026-12-01 10:00\",7.6.0.1", device.ToString());

			var product = new Product();
			// num_eol arrives as the string "0" and the scores as strings, yet all are expected
			// unquoted in the row.
			product.Init("partition-1", JObject.Parse(@"{""direct_download"": ""https://www.7-zip.org/a/7z2301-x64.msi"", ""num_eol"": ""0"",
				""num_hosts"": 12, ""num_insecure"": 3, ""num_installations"": 14, ""num_patched"": 11, ""product_id"": 4711,
				""product_name"": ""7-Zip 22.x"", ""secure_version"": ""23.1.0.0"", ""soft_type"": ""Program"", ""vendor_name"": ""Igor Pavlov"",
				""vuln_criticality"": 2, ""vuln_cvss3_score"": ""7.8"", ""vuln_cvss_score"": ""6.8"", ""vuln_cvss_score_all"": ""6.8"",
				""vuln_threat_score"": 23, ""vuln_id"": 119001, ""vuln_title"": ""7-Zip Heap Overflow Vulnerability""}"));
			// Between the title and the download link the row has an empty quoted column for a
			// field this JSON does not contain.
			Assert.Equal("\"partition-1\",0,3,11,12,14,4711,\"7-Zip 22.x\",\"Program\",\"23.1.0.0\",\"Igor Pavlov\",2,7.8,6.8,6.8,23,119001," +
				"\"7-Zip Heap Overflow Vulnerability\",\"\",\"https://www.7-zip.org/a/7z2301-x64.msi\"", product.ToString());

			product.vendor_name = "Igor \"7-Zip\" Pavlov";
			// Embedded double quotes are doubled, as CSV requires.
			Assert.Contains(",\"Igor \"\"7-Zip\"\" Pavlov\",", product.ToString());

			var installed = new HostProduct();
			// HostProduct takes the Device instead of a partition, and its row ends with that
			// device's partition, id and host name. The null missing_ms_kb and the empty
			// direct_download both come out as empty quoted strings.
			installed.Init(device, JObject.Parse(@"{""product_id"": 4711, ""product_name"": ""7-Zip 22.x"", ""version"": ""22.1.0.0"",
				""state"": ""insecure"", ""vuln_id"": 119001, ""vuln_title"": ""7-Zip Heap Overflow Vulnerability"", ""vuln_criticality"": 2,
				""vuln_threat_score"": 23, ""vuln_create_date"": ""2023-11-21"", ""vuln_count"": 1, ""vuln_cvss_score"": ""6.8"",
				""vuln_cvss3_score"": ""7.8"", ""vuln_cvss_score_all"": ""6.8"", ""path"": ""C:\\Program Files\\7-Zip\\7z.exe"",
				""vendor_name"": ""Igor Pavlov"", ""direct_download"": """", ""secure_version"": ""23.1.0.0"", ""missing_ms_kb"": null,
				""soft_type"": ""Program"", ""vpm_id"": 1017}"));
			Assert.Equal("4711,\"7-Zip 22.x\",22.1.0.0,insecure,119001,\"7-Zip Heap Overflow Vulnerability\",2,23,2023-11-21,1,6.8,7.8,6.8," +
				"\"C:\\Program Files\\7-Zip\\7z.exe\",\"Igor Pavlov\",\"\",\"23.1.0.0\",\"\",\"Program\",1017,\"partition-1\",42,\"PC-01.example.local\"",
				installed.ToString());
		}
	}
}
