/*
 * Checks that IntuneWinAppConverter turns a setup file into Output/<setup name>.intunewin beside
 * it. That file is a zip holding detection.xml metadata and an encrypted blob that decrypts to a
 * zip of the source folder. RenameSpsIntuneFile moves the result to the given name. A missing
 * setup file throws, and a missing file or an empty name makes the rename return an empty string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Welrotec.IntuneWinConversion.IntuneConverter;
using Xunit;

namespace Welrotec.Tests.Conversion
{
	public class IntuneWinAppConverterTests
	{
		static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

		[Fact]
		public void ConvertPackage_WritesEncryptedPackageThatDecryptsToTheSourceFolder_AndRenames()
		{
			var source = NewFolder();
			TestMsi.Build(source, "setup.msi");
			Directory.CreateDirectory(Path.Combine(source, "sub"));
			File.WriteAllText(Path.Combine(source, "sub", "data.txt"), "additional file");
			var converter = new IntuneWinAppConverter();

			var package = converter.ConvertPackage(Path.Combine(source, "setup.msi"));
			var renamed = converter.RenameSpsIntuneFile(package, "MyApp");

			Assert.Equal(Path.Combine(source, "Output", "setup.intunewin"), package);
			Assert.Equal(Path.Combine(source, "Output", "MyApp.intunewin"), renamed);
			// The old path is gone, so renaming moves the file rather than copying it.
			Assert.False(File.Exists(package));
			using (var archive = ZipFile.OpenRead(renamed))
			{
				XElement info;
				using (var xml = archive.GetEntry("IntuneWinPackage/Metadata/detection.xml").Open())
					info = XElement.Load(xml);
				byte[] content;
				using (var stream = archive.GetEntry("IntuneWinPackage/Contents/IntunePackage.intunewin").Open())
				using (var memory = new MemoryStream())
				{
					stream.CopyTo(memory);
					content = memory.ToArray();
				}
				Assert.Equal("ApplicationInfo", info.Name.LocalName);
				Assert.Equal("setup.msi", (string)info.Element("SetupFile"));
				Assert.Equal(TestMsi.ProductCode, (string)info.Element("MsiInfo").Element("MsiProductCode"));
				Assert.Equal("1.2.3", (string)info.Element("MsiInfo").Element("MsiProductVersion"));
				var keys = info.Element("EncryptionInfo");
				byte[] Key(string name) => Convert.FromBase64String((string)keys.Element(name));

				// The blob is the MAC in bytes 0 to 31, the IV in bytes 32 to 47, then AES
				// ciphertext from byte 48, and the HMAC-SHA256 covers IV and ciphertext together.
				// A 1000-byte blob thus has 968 MAC'd bytes and 952 ciphertext bytes.
				var mac = new HMACSHA256(Key("MacKey")).ComputeHash(content, 32, content.Length - 32);
				Assert.Equal(Key("Mac"), mac);
				Assert.Equal(mac, content.Take(32));
				Assert.Equal(Key("InitializationVector"), content.Skip(32).Take(16));
				byte[] plain;
				using (var aes = Aes.Create())
					plain = aes.CreateDecryptor(Key("EncryptionKey"), Key("InitializationVector")).TransformFinalBlock(content, 48, content.Length - 48);
				// The declared size is that of the plaintext after the default Aes decryptor
				// strips the padding.
				Assert.Equal((long)info.Element("UnencryptedContentSize"), plain.Length);
				using (var zip = new ZipArchive(new MemoryStream(plain)))
				{
					// Separators are normalised because entries may use backslashes. The Output
					// folder inside the source is not packed, so only these two entries appear.
					Assert.Equal(new[] { "setup.msi", "sub/data.txt" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));
					using (var reader = new StreamReader(zip.Entries.Single(e => e.Name == "data.txt").Open()))
						Assert.Equal("additional file", reader.ReadToEnd());
				}
			}
		}

		[Fact]
		public void ConvertPackage_MissingSetupFile_Throws()
		{
			var ex = Assert.Throws<Exception>(() => new IntuneWinAppConverter().ConvertPackage(Path.Combine(NewFolder(), "setup.exe")));
			Assert.Contains("Return Code: 1", ex.Message);
		}

		[Fact]
		public void RenameSpsIntuneFile_NoNameOrNoFile_ReturnsEmpty()
		{
			var file = Path.Combine(NewFolder(), "setup.intunewin");
			var converter = new IntuneWinAppConverter();
			Assert.Equal(string.Empty, converter.RenameSpsIntuneFile(file, "MyApp"));
			File.WriteAllText(file, "");
			// With an empty name nothing is renamed, and the file stays in place.
			Assert.Equal(string.Empty, converter.RenameSpsIntuneFile(file, ""));
			Assert.True(File.Exists(file));
		}
	}
}
