using System.IO;
using Welrotec.IntuneWinPublish.Lob.Win32.Extractor;
using Microsoft.Graph;

namespace Welrotec.IntuneWinPublish
{
    // Creates proper content file info to commit.
    public class AppContentFileCreator
    {
        
        ///<summary>
        /// Generates the app content file information from the .intunewin package of the application
        /// </summary>
        /// <param name="mobileApp">IT was prepared application to use</param>
        /// <param name="intunePackage">Intunewin package info object</param>
        public static MobileAppContentFileContext GetMobileAppContentFile(MobileLobApp mobileApp, IntuneWinPackage intunePackage)
        {

            // SizeEncrypted is the .intunewin file's length on disk, while Size is the unencrypted
            // size the package reports. A missing file makes Length throw.
            var encryptedSize = new FileInfo(intunePackage.IntuneWinFilePath).Length;

            return new MobileAppContentFileContext( 
            new MobileAppContentFile
            {
                Name = mobileApp.FileName,
                Size = intunePackage.IntuneApplicationInfo.UnencryptedContentSize,
                SizeEncrypted = encryptedSize,
                Manifest = null
		});
        }

    }
	// This class wraps the MobileAppContentFile class.
	public class MobileAppContentFileContext
    {
		/// <summary>
		/// The content file is fixed at construction and cannot be replaced.
		/// </summary>
		public MobileAppContentFileContext(MobileAppContentFile mobileAppContentFile)
        {

			MobileAppContentFile = mobileAppContentFile;
		}

		public MobileAppContentFile MobileAppContentFile { get; }
	}
}
