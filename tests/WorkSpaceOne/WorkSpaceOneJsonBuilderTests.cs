/*
 * Runs BuildWorkSpaceOneAppData on the SvmTasks payloads and checks the app record it returns. The
 * checks cover names and ids, the install command, restart behaviour, and the criteria for when to
 * install and when installation counts as complete. The MSI case checks product-code and file
 * criteria. The executable case checks registry and per-path file criteria, and with publish_type
 * 1 the uninstall variant built by the same builder instance.
 */
using System.Linq;
using WorkSpaceOne;
using WorkSpaceOne.Models.WorkSpaceOne;
using Xunit;

namespace Welrotec.Tests
{
	public class WorkSpaceOneJsonBuilderTests
	{
		[Fact]
		public void Vpm_msi_task_gives_app_data_with_msiexec_reboot_and_file_and_product_code_criteria()
		{
			var app = new WorkSpaceOneJsonBuilder().BuildWorkSpaceOneAppData("/cache/7z2301-x64.msi", SvmTasks.VpmMsi);

			Assert.Equal("7-Zip", app.ApplicationName);
			Assert.Equal("6f1c2b7e-4a0d-4c55-9a43-0b8f1d2e3c4a", app.ApplicationUniqueId);
			Assert.Equal("welrotec-svm-vpm-1017", app.BundleId);
			Assert.Equal("{23170F69-40C1-2702-2301-000001000000}", app.BuildVersion);
			Assert.Equal("23.1.0.0", app.AppVersion);
			// The task's criticality 2 is expected as 3 here, and in the executable test 0 is
			// expected as -1.
			Assert.Equal(3, app.Criticality);
			Assert.Equal("x64", app.SupportedProcessorArchitecture);
			Assert.Equal("msiexec.exe /x {23170F69-40C1-2702-2301-000001000000} /qn", app.FilesOptions.ApplicationUnInstallProcess.CustomScript.UninstallCommand);

			var how = app.DeploymentOptions.HowToInstall;
			// msiexec.exe /i, then the quoted file name, then package_arguments unchanged.
			Assert.Equal("msiexec.exe /i \"7z2301-x64.msi\" /qn ALLUSERS=1", how.InstallCommand);
			Assert.Equal("ForceRestart", how.DeviceRestart); // special_handlers [1, 3]: 3 is RebootRequired

			// Installable while the program file is older than the patched version
			var when = Assert.IsType<FileDataContingency>(Assert.Single(app.DeploymentOptions.WhenToInstall.DataContingencies));
			Assert.Equal(("FileExists", "END", "LessThan", @"%PROGRAMFILES%\7-Zip\7z.exe", 23L, 1L),
				(when.CriteriaType, when.LogicalCondition, when.FileCriteria.VersionCondition, when.FileCriteria.Path, when.FileCriteria.MajorVersion, when.FileCriteria.MinorVersion));

			// Installed when the MSI product is there at that version, or the file is
			var done = app.DeploymentOptions.WhenToCallInstallComplete.CriteriaList;
			var msi = Assert.IsType<AppDataContingency>(done[0]);
			// The MSI criterion comes first and joins with OR, so either it or the file criterion
			// that ends the list with END marks completion.
			Assert.Equal(("AppExists", "OR", "{23170F69-40C1-2702-2301-000001000000}", "EqualTo"),
				(msi.CriteriaType, msi.LogicalCondition, msi.AppCriteria.ApplicationIdentifier, msi.AppCriteria.VersionCondition));
			var file = Assert.IsType<FileDataContingency>(done[1]);
			Assert.Equal(("EqualTo", "END"), (file.FileCriteria.VersionCondition, file.LogicalCondition));
			Assert.Equal(2, done.Count);
		}

		[Fact]
		public void Sps_exe_task_gives_registry_criteria_and_its_uninstall_package_inverts_the_version_checks()
		{
			var builder = new WorkSpaceOneJsonBuilder();
			var app = builder.BuildWorkSpaceOneAppData("/cache/sps.exe", SvmTasks.SpsExe(0));

			Assert.Equal("Mozilla Firefox", app.ApplicationName);
			// The both32and64 package is expected as x86 only.
			Assert.Equal("x86", app.SupportedProcessorArchitecture);
			Assert.Equal(-1, app.Criticality);
			// With empty package_arguments the install command is just the quoted file name.
			Assert.Equal("\"sps.exe\"", app.DeploymentOptions.HowToInstall.InstallCommand);
			Assert.Equal("DoNotRestart", app.DeploymentOptions.HowToInstall.DeviceRestart);
			Assert.Empty(app.DeploymentOptions.WhenToInstall.DataContingencies); // always installable

			var done = app.DeploymentOptions.WhenToCallInstallComplete.CriteriaList;
			var registry = done.Take(2).Cast<RegistryDataContingency>().Select(r => r.RegistryCriteria.Path);
			Assert.Equal(new[] { @"HKLM\Software\Galmevik\Updates\Installed\b2d4e6f8-1a3c-4e5f-8a9b-c0d1e2f3a4b5",
				@"HKLM\Software\Wow6432Node\Galmevik\Updates\Installed\b2d4e6f8-1a3c-4e5f-8a9b-c0d1e2f3a4b5" }, registry);
			var files = done.Skip(2).Cast<FileDataContingency>().Select(f => f.FileCriteria.VersionCondition + " " + f.FileCriteria.Path + " " + f.LogicalCondition);
			// Each path yields a GreaterThan and an EqualTo check joined by OR, and only the last
			// criterion ends with END; csidl 42 becomes %PROGRAMFILES(X86)%.
			Assert.Equal(new[] { @"GreaterThan %PROGRAMFILES%\Mozilla Firefox\firefox.exe OR", @"EqualTo %PROGRAMFILES%\Mozilla Firefox\firefox.exe OR",
				@"GreaterThan %PROGRAMFILES(X86)%\Mozilla Firefox\firefox.exe OR", @"EqualTo %PROGRAMFILES(X86)%\Mozilla Firefox\firefox.exe END" }, files);

			var uninstall = builder.BuildWorkSpaceOneAppData("/cache/sps.exe", SvmTasks.SpsExe(1));
			Assert.Equal("Mozilla Firefox (Uninstall)", uninstall.ApplicationName);
			var removed = uninstall.DeploymentOptions.WhenToCallInstallComplete.CriteriaList.Skip(2).Cast<FileDataContingency>()
				.Select(f => f.FileCriteria.VersionCondition + " " + f.FileCriteria.MajorVersion + "." + f.FileCriteria.MinorVersion + " " + f.LogicalCondition);
			Assert.Equal(new[] { "GreaterThan 120.99999 OR", "GreaterThan 120.99999 END" }, removed);
		}
	}
}
