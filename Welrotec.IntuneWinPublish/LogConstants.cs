/*
 * Declares the callback type for progress messages and the fixed texts reported during publishing.
 * Entries containing {0} or {1} are format strings to be filled with string.Format.
 */
namespace Welrotec.IntuneWinPublish
{
    /// <summary>
    /// Receives one finished message string per call.
    /// </summary>
    public delegate void ReportMessageCallBack(string message);

    public static class LogConstants
    {
        public const string CreateNewApp = "Creating application in Intune.";

        public const string CreateNewContentVer = "Creating content version.";

        public const string PrepareFilePublish = "Preparing the file to be published.";

        public const string CreateNewFileEntry = "Creating file entry.";

        public const string WaitForFileEntry = "Waiting for file entry to be created.";

        public const string UploadFileAzure = "Uploading file to azure storage.";

        /// <summary>
        /// {0} takes the location the file was uploaded to.
        /// </summary>
        public const string FileUploadedPath = "File successfully uploaded at {0}.";

        public const string CommitFileAzure = "Committing the file into Azure storage.";

        public const string WaitCommitFileAzure = "Waiting for the service to process the commit file request.";

        public const string UpdateContentVersion = "Updating the published app with content version.";

        public const string PostPublishCleanup = "Cleaning up temporary resources.";

        public const string PublishCompleted = "Publish completed.";

        public const string UpdatingApp = "Application already exists. Updating the application details.";

        public const string RollbackApplication = "Rolling back the created application.";

        /// <summary>
        /// Takes two placeholders: arguments 2 and 3 give "Published 2 of 3 deployment types
        /// successfully."
        /// </summary>
        public const string PublishStatMessage = "Published {0} of {1} deployment types successfully.";

        /// <summary>
        /// {0} takes the name of the skipped package.
        /// </summary>
        public const string SkipPublish = "Skipping publish for unsupported package: {0}.";

        public const string TypeNotSupported = "Type {0} not supported.";

        public const string PublishingAppToIntune = "Publishing application(s) to Intune.";

        /// <summary>
        /// The leading tab character indents this message when it is written out.
        /// </summary>
        public const string PublishingApplication = "\tPublishing {0} application to Intune.";

        public const string AddCategory = "Adding application categories to {0}";

        public const string UpdateCategory = "Updating application categories.";

    }
}
