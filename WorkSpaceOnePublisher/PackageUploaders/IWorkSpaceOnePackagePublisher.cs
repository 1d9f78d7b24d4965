/*
 * Operations a package publisher offers: upload the package file to a target group, create the
 * application record, and start installation. Each returns an IWorkSpaceOneResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using WorkSpaceOnePublisher.Models;


namespace WorkSpaceOnePublisher.PackageUploaders
{
    public interface IWorkSpaceOnePackagePublisher
    {
        Task<IWorkSpaceOneResponse> UploadPackage(string targetGroupId, PackageInformation packageInfo, 
                                                  CancellationToken cancellationToken);

        IWorkSpaceOneResponse CreateApplication(string applicationData);

        IWorkSpaceOneResponse BeginInstall(string applicationData);
    }
}
