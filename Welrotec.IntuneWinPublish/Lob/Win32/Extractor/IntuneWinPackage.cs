/*
 * Carries what IntuneWinExtractor learned about a package: the inner file path, the extraction
 * folder, the detection metadata and its encryption info as JSON.
 */
namespace Welrotec.IntuneWinPublish.Lob.Win32.Extractor
{
    public class IntuneWinPackage
    {
        public string IntuneWinFilePath { get; set; }
        public string IntuneWinExtractedPath { get; set; }
        public string FileEncryptionInfoJson { get; set; }
        public ApplicationInfo IntuneApplicationInfo { get; set; }
    }
}
