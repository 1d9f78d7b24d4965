using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary>
    /// sign_package: downloads the package (wrapped in sps.exe when a script is given) and leaves it in a cab
    /// for the external signer; the poll loop reports the signed cab once it appears.
    /// </summary>
    internal class SignPackageWorkItem : DaemonWorkItem
    {
        private readonly SignPackageTaskData _data;

        public SignPackageWorkItem(TaskResponse task)
            : base(task)
        {
            GetData(out _data);
        }

        /// <summary>
        /// Downloads the main package only when a URI is given. With an SPS script, that download
        /// (which may be null) and every additional package are wrapped into one file. Otherwise
        /// the download is used as is.
        /// </summary>
        public override async Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            IFileCacheEntry file = null;
            if (_data.PackageUri != null)
            {
                file = await DownloadFileAsync(services, _data.PackageUri, _task.TaskId, _data.PackageGuid, _data.PackageFilename, _data.PackageHash);
            }
            if (_data.SpsScript != null)
            {
                var additionalFiles = new List<IFileCacheEntry>();
                // Additional packages are fetched only when a script is present, under the same
                // task id and main package guid.
                foreach (var package in _data.AdditionalPackages)
                {
                    additionalFiles.Add(await DownloadFileAsync(services, package.PackageUri, _task.TaskId, _data.PackageGuid,
                        package.PackageFilename, package.PackageSha1Hash));
                }
                file = BuildSpsFile(services, _task, _data.PackageGuid, _data.SpsScript, file, additionalFiles);
            }
            // Reached when the task gives neither a package URI nor a script.
            if (file == null)
            {
                throw new WorkExecutionException("No package file found.");
            }
            // The cab is left for the external signer. The result carries only its id and
            // intermediate path.
            var pending = services.GetService<IFileSigner>().BuildCab(file, _data.PackageGuid);
            return WorkResult.FromData(new { id = pending.Id, path = pending.IntermediatePath });
        }
    }
}
