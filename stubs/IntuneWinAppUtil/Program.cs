// Stands in for Microsoft's Win32 Content Prep Tool (IntuneWinAppUtil.exe), which 002's IntuneWinAppConverter starts
// with "-c folder -s setupfile -o outfolder -q". It writes outfolder/<setup name>.intunewin: a zip holding
// IntuneWinPackage/Contents/IntunePackage.intunewin (the source folder zipped, then AES-256-CBC encrypted; file = HMAC-SHA256
// over IV+ciphertext (32 bytes) + IV (16) + ciphertext) and IntuneWinPackage/Metadata/detection.xml, the ApplicationInfo
// that 001's IntuneWinExtractor deserializes. MsiInfo (for an .msi setup) is read from the MSI's Property table and summary
// with Debian's msiinfo (msitools); values it cannot read stay empty.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

static class Program
{
	static int Main(string[] args)
	{
		try
		{
			var arg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i + 1 < args.Length; i++)
				if (args[i].StartsWith("-")) arg[args[i]] = args[i + 1];
			string source = arg["-c"], setup = Path.Combine(source, arg["-s"]), output = arg["-o"];
			if (!File.Exists(setup)) throw new FileNotFoundException("Setup file not found: " + setup);

			var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				var zip = Path.Combine(temp, "content.zip");
				var encrypted = Path.Combine(temp, "IntunePackage.intunewin");
				ZipFile.CreateFromDirectory(source, zip);
				var info = Encrypt(zip, encrypted);
				var detection = new XElement("ApplicationInfo",
					new XElement("Name", Path.GetFileName(setup)),
					new XElement("UnencryptedContentSize", new FileInfo(zip).Length),
					new XElement("FileName", "IntunePackage.intunewin"),
					new XElement("SetupFile", Path.GetFileName(setup)),
					info,
					string.Equals(Path.GetExtension(setup), ".msi", StringComparison.OrdinalIgnoreCase) ? MsiInfo(setup) : null);

				Directory.CreateDirectory(output);
				var package = Path.Combine(output, Path.GetFileNameWithoutExtension(setup) + ".intunewin");
				using (var archive = new ZipArchive(File.Create(package), ZipArchiveMode.Create))
				{
					archive.CreateEntryFromFile(encrypted, "IntuneWinPackage/Contents/IntunePackage.intunewin", CompressionLevel.NoCompression);
					using (var stream = archive.CreateEntry("IntuneWinPackage/Metadata/detection.xml").Open())
						detection.Save(stream);
				}
			}
			finally
			{
				Directory.Delete(temp, true);
			}
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}

	// The MsiInfo element from the MSI's Property table ("msiinfo export") and its package code ("msiinfo suminfo").
	static XElement MsiInfo(string msi)
	{
		var properties = MsiInfoLines("export \"" + msi + "\" Property").Select(l => l.Split('\t')).Where(f => f.Length == 2)
			.GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.First()[1]);
		string Property(string name) => properties.TryGetValue(name, out var value) ? value : "";
		var revision = MsiInfoLines("suminfo \"" + msi + "\"").FirstOrDefault(l => l.StartsWith("Revision number"));
		bool machine = Property("ALLUSERS") == "1";
		// The four MsiIncludes/MsiContains flags below are always false in this stub, whereas
		// Microsoft's tool sets MsiIncludesServices and the others from the MSI's own tables.
		return new XElement("MsiInfo",
			new XElement("MsiProductCode", Property("ProductCode")),
			new XElement("MsiProductVersion", Property("ProductVersion")),
			new XElement("MsiPackageCode", revision == null ? "" : revision.Substring(revision.IndexOf(':') + 1).Trim()),
			new XElement("MsiUpgradeCode", Property("UpgradeCode")),
			new XElement("MsiExecutionContext", machine ? "System" : "User"),
			new XElement("MsiRequiresLogon", false),
			new XElement("MsiRequiresReboot", Property("REBOOT") == "Force"),
			new XElement("MsiIsMachineInstall", machine),
			new XElement("MsiIsUserInstall", !machine),
			new[] { "MsiIncludesServices", "MsiIncludesODBCDataSource", "MsiContainsSystemRegistryKeys", "MsiContainsSystemFolders" }.Select(n => new XElement(n, false)),
			new XElement("MsiPublisher", Property("Manufacturer")));
	}

	static string[] MsiInfoLines(string arguments)
	{
		try
		{
			var start = new ProcessStartInfo("msiinfo", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(start))
			{
				var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				process.WaitForExit();
				return process.ExitCode == 0 ? lines : new string[0];
			}
		}
		catch (Exception)
		{
			return new string[0];
		}
	}

	// Encrypts the file and returns the EncryptionInfo element with the keys, MAC and digest of the plain file.
	static XElement Encrypt(string plainFile, string encryptedFile)
	{
		using (var aes = Aes.Create())
		using (var rng = RandomNumberGenerator.Create())
		{
			aes.KeySize = 256;
			aes.GenerateKey();
			aes.GenerateIV();
			var macKey = new byte[32];
			rng.GetBytes(macKey);
			using (var output = File.Create(encryptedFile))
			{
				output.Write(new byte[32], 0, 32);
				output.Write(aes.IV, 0, aes.IV.Length);
				using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
				using (var input = File.OpenRead(plainFile))
					input.CopyTo(crypto);
			}
			byte[] mac, digest;
			using (var file = File.Open(encryptedFile, FileMode.Open, FileAccess.ReadWrite))
			using (var hmac = new HMACSHA256(macKey))
			{
				file.Position = 32;
				mac = hmac.ComputeHash(file);
				file.Position = 0;
				file.Write(mac, 0, mac.Length);
			}
			using (var sha = SHA256.Create())
			using (var input = File.OpenRead(plainFile))
				digest = sha.ComputeHash(input);
			return new XElement("EncryptionInfo",
				new XElement("EncryptionKey", Convert.ToBase64String(aes.Key)),
				new XElement("MacKey", Convert.ToBase64String(macKey)),
				new XElement("InitializationVector", Convert.ToBase64String(aes.IV)),
				new XElement("Mac", Convert.ToBase64String(mac)),
				new XElement("ProfileIdentifier", "ProfileVersion1"),
				new XElement("FileDigest", Convert.ToBase64String(digest)),
				new XElement("FileDigestAlgorithm", "SHA256"));
		}
	}
}
