/*
 * Base model for an app to publish in Intune. It holds descriptive metadata, the source file path,
 * a category and target group ids, and it copies these onto Graph app objects in two steps:
 * optional metadata through SetBasicProperties and required fields through SetMandatoryProperties.
 */
using System.Collections.Generic;
using System.IO;
using Welrotec.IntuneWinPublish.Extensions;
using Microsoft.Graph;

namespace Welrotec.IntuneWinPublish
{
    public abstract class IntuneMobileApp
    {
        public string Id { get; set; }

        public string Publisher { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public bool? IsFeatured { get; set; }

        public string Developer { get; set; }

        public string Owner { get; set; }

        public string Notes { get; set; }

        public string SourceFile { get; set; }

        public string InformationUrl { get; set; }

        public string PrivacyInformationUrl { get; set; }

        public string Category { get; set; }

        /// <summary>
        /// Gives an empty string when SourceFile is null, otherwise the last path segment; for
        /// example "C:\pkg\setup.msi" gives "setup.msi".
        /// </summary>
        public string FileName => SourceFile == null ? string.Empty : Path.GetFileName(SourceFile);

        public string SpsApplicationName { get; set; }

        public List<string> GroupObjectIds { get; set; }

        /// <summary>
        /// Copies only the optional metadata and the file name. DisplayName, Description and
        /// Publisher are set separately through SetMandatoryProperties.
        /// </summary>
        internal void SetBasicProperties(MobileLobApp mobileApp)
        {
            mobileApp.Notes = Notes;
            mobileApp.Owner = Owner;
            mobileApp.Developer = Developer;
            mobileApp.IsFeatured = IsFeatured;
            mobileApp.PrivacyInformationUrl = PrivacyInformationUrl;
            mobileApp.InformationUrl = InformationUrl;
            // Path.GetFileName is called directly here, so a null SourceFile sets FileName to null
            // instead of the empty string the FileName property returns.
            mobileApp.FileName = Path.GetFileName(SourceFile);
        }

        /// <summary>
        /// Each value passes through ThrowExceptionIfNullorEmpty with its property name, and the
        /// returned value is what gets assigned. Subclasses can override this to add more checks.
        /// </summary>
        internal virtual void SetMandatoryProperties(MobileApp mobileApp)
        {
            mobileApp.DisplayName = DisplayName.ThrowExceptionIfNullorEmpty(nameof(DisplayName));
            mobileApp.Description = Description.ThrowExceptionIfNullorEmpty(nameof(Description));
            mobileApp.Publisher = Publisher.ThrowExceptionIfNullorEmpty(nameof(Publisher));
        }
    }
}
