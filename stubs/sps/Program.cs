// Stands in for the vendor's SPS stub executable: sps.exe with a cabinet (the package's script and files) appended.
// Run, it finds that cabinet, extracts it with gcab into the folder given (or a new temporary one) and lists the files.
using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// The cabinet holds the package's script and files. The lookup needs the whole 36-byte header
/// inside the file. The checked fields are the signature "MSCF", a zero reserved1, and version 1.3.
/// A size below 36 or past the end of the file is skipped.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		var self = File.ReadAllBytes(typeof(Program).Assembly.Location);
		for (var i = 0; i + 36 <= self.Length; i++)
		{
			// CFHEADER: "MSCF", reserved1 = 0, cbCabinet, ..., versionMinor 3, versionMajor 1
			if (self[i] != 'M' || self[i + 1] != 'S' || self[i + 2] != 'C' || self[i + 3] != 'F' || BitConverter.ToInt32(self, i + 4) != 0
				|| self[i + 24] != 3 || self[i + 25] != 1)
				continue;
			var size = BitConverter.ToInt32(self, i + 8);
			if (size < 36 || size > self.Length - i)
				continue;
			var dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "sps-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var cab = Path.Combine(dir, "sps.cab");
			using (var f = File.Create(cab))
				f.Write(self, i, size);
			var gcab = Process.Start(new ProcessStartInfo("gcab", $"-x -C \"{dir}\" \"{cab}\"") { UseShellExecute = false });
			gcab.WaitForExit();
			File.Delete(cab);
			if (gcab.ExitCode != 0)
				return gcab.ExitCode;
			Console.WriteLine(dir);
			foreach (var file in Directory.GetFiles(dir))
				Console.WriteLine("  " + Path.GetFileName(file));
			return 0;
		}
		Console.Error.WriteLine("sps: no cabinet appended");
		return 1;
	}
}
