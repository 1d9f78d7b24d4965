/*
 * Writes a one-file WiX source and its payload into a fresh temp work folder, runs wixl there, and
 * returns the path of the MSI it asked wixl to write into the caller's folder. The product code,
 * version 1.2.3 and per-machine scope set here are what the publish tests expect to read back from
 * the package.
 */
using System.Diagnostics;
using System.IO;

namespace Welrotec.Tests
{
	// Builds a small real MSI with Debian's wixl (msitools), for the jobs that read MSI information.
	static class TestMsi
	{
		public const string ProductCode = "{11111111-2222-3333-4444-555555555555}";
		public const string UpgradeCode = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";

		public static string Build(string folder, string fileName)
		{
			var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(work, "app.txt"), "demo");
			// In this interpolated string the doubled braces give the literal braces of the
			// component GUID, while ProductCode and UpgradeCode are substituted.
			File.WriteAllText(Path.Combine(work, "app.wxs"), $@"<?xml version=""1.0""?>
<Wix xmlns=""http://schemas.microsoft.com/wix/2006/wi"">
  <Product Id=""{ProductCode}"" Name=""Demo App"" Language=""1033"" Version=""1.2.3"" Manufacturer=""Demo Vendor"" UpgradeCode=""{UpgradeCode}"">
    <Package InstallerVersion=""200"" Compressed=""yes"" InstallScope=""perMachine""/>
    <Media Id=""1"" Cabinet=""app.cab"" EmbedCab=""yes""/>
    <Directory Id=""TARGETDIR"" Name=""SourceDir""><Directory Id=""ProgramFilesFolder""><Directory Id=""INSTALLDIR"" Name=""Demo"">
      <Component Id=""C1"" Guid=""{{99999999-2222-3333-4444-555555555555}}""><File Id=""F1"" Source=""app.txt""/></Component>
    </Directory></Directory></Directory>
    <Feature Id=""Main"" Level=""1""><ComponentRef Id=""C1""/></Feature>
  </Product>
</Wix>");
			var msi = Path.Combine(folder, fileName);
			// The work folder is the working directory, so the relative app.wxs and the Source
			// app.txt resolve.
			using (var wixl = Process.Start(new ProcessStartInfo("wixl", $"-o \"{msi}\" app.wxs") { WorkingDirectory = work, UseShellExecute = false }))
				wixl.WaitForExit();
			return msi;
		}
	}
}
