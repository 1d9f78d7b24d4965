// Example for the 007 reporting data classes: a device from the SVM JSON, printed as its CSV row.
using System;
using Newtonsoft.Json;
using SVMReportingTool;

static class Reporting
{
    public static void Run()
    {
        dynamic item = JsonConvert.DeserializeObject(@"{""nsi_device_id"": 42, ""host_name"": ""PC-01.example.local"", ""score"": 9,
            ""num_insecure"": 1, ""num_eol"": 0, ""num_patched"": 37, ""num_installations"": 38, ""group_name"": ""Workstations"",
            ""software_inspector_id"": 7, ""updated"": ""2026-12-01 10:00"", ""software_inspector_version"": ""7.6.0.1""}");
        var device = new Device();
        device.Init("partition-1", item);
        Console.WriteLine(device);
    }
}
