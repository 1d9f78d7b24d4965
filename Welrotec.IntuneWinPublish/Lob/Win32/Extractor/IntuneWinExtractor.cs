/*
 * Unpacks a converted package, read as a zip archive, into an Extract folder beside it, and reads
 * its detection.xml metadata. It records the inner .intunewin file path, the deserialized
 * ApplicationInfo and a JSON copy of the encryption info in an IntuneWinPackage for the later
 * publish steps.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Welrotec.IntuneWinPublish.Lob.Win32.Extractor
{
    public class IntuneWinExtractor
    {
        public IntuneWinPackage GetIntunePackageInfo(string sourcePackagePath)
        {
            var intuneWinPackage = new IntuneWinPackage();
            try
            {
                // Extraction goes next to the source, so a folder left by an earlier run in the
                // same directory is deleted first; ExtractToDirectory throws when a target file
                // already exists.
                intuneWinPackage.IntuneWinExtractedPath = Path.Combine(Path.GetDirectoryName(sourcePackagePath), "Extract");
                if (Directory.Exists(intuneWinPackage.IntuneWinExtractedPath))
                {
                    Directory.Delete(intuneWinPackage.IntuneWinExtractedPath, true);
                }
                if (!Directory.Exists(intuneWinPackage.IntuneWinExtractedPath))
                {
                    ZipFile.ExtractToDirectory(sourcePackagePath, intuneWinPackage.IntuneWinExtractedPath);
                    // This is null when the archive holds no .intunewin file, and the first match
                    // wins if there are several.
                    intuneWinPackage.IntuneWinFilePath = Directory.GetFiles(intuneWinPackage.IntuneWinExtractedPath, "*.intunewin", SearchOption.AllDirectories).FirstOrDefault();
                    using var fileStream = new StreamReader(Directory.GetFiles(intuneWinPackage.IntuneWinExtractedPath, "detection.xml", SearchOption.AllDirectories).FirstOrDefault());
                    var serializer = new XmlSerializer(typeof(ApplicationInfo));
                    var intuneAppInfo = (ApplicationInfo)serializer.Deserialize(fileStream);
                    fileStream.Close();
                    //Create a copy of the file decryption info which need to sent to OMA-DM
                    intuneWinPackage.FileEncryptionInfoJson = JsonConvert.SerializeObject(new { fileEncryptionInfo = intuneAppInfo.FileEncryptionInfo });
                    intuneWinPackage.IntuneApplicationInfo = intuneAppInfo;
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing detection.xml, surfaces as this single message,
                // and the original exception is not attached.
                throw new Exception("Failed to extract the intune win package.");
            }
            return intuneWinPackage;
        }
    }
}
