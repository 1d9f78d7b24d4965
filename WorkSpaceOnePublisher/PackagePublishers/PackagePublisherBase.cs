/*
 * Shared publisher behind both package types. Each operation creates a new
 * WorkSpaceOnePublishHelper from the stored connection data, delegates one call to it and returns
 * that helper's response.
 */
using System.Threading;
using System.Threading.Tasks;
using WorkSpaceOnePublisher.Helpers;
using WorkSpaceOnePublisher.Models;
using IWorkSpaceOneResponse = WorkSpaceOnePublisher.IWorkSpaceOneResponse;

namespace WorkSpaceOnePublisher.PackagePublishers
{
    internal class PackagePublisherBase : PackageUploaders.IWorkSpaceOnePackagePublisher
    {
        private readonly IWorkSpaceOneConnectionData _connectionData;
        internal PackagePublisherBase(IWorkSpaceOneConnectionData connectionData)
        {
            this._connectionData = connectionData;
        }

        /// <summary>
        /// Only PackagePath from packageInfo is passed to the upload. The method is virtual so a
        /// package type can replace the upload step.
        /// </summary>
        public virtual async Task<IWorkSpaceOneResponse> UploadPackage(string targetGroupId, PackageInformation packageInfo, CancellationToken cancellationToken)
        {
            var helper = new WorkSpaceOnePublishHelper(this._connectionData);
            return await helper.TryUploadFile(targetGroupId, packageInfo.PackagePath, cancellationToken);
        }

        public IWorkSpaceOneResponse BeginInstall(string applicationData)
        {
            var helper = new WorkSpaceOnePublishHelper(this._connectionData);
            return helper.BeginInstall(applicationData);
        }

        public IWorkSpaceOneResponse CreateApplication(string applicationData)
        {
            var helper = new WorkSpaceOnePublishHelper(this._connectionData);
            return helper.CreateApplication(applicationData);
        }
    }
}
