using System.Threading;
using System.Threading.Tasks;
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.PackageUploaders
{
    public interface IWorkSpaceOnePackagePublisher
    {
        Task<IWorkSpaceOneResponse> UploadPackage(string targetGroupId, PackageInformation packageInfo, CancellationToken cancelToken);
        IWorkSpaceOneResponse BeginInstall(string applicationData);
        IWorkSpaceOneResponse CreateApplication(string applicationData);

    }
}
