/*
 * Publishes a patch package to the configured distribution system. ExecuteAsync fills in a missing
 * file name, and PublishPackage then routes to the Intune path, the WS1 path or, by default, the
 * WSUS path. All three paths validate the package data and obtain the package file through
 * GetPackageFile, which caches or downloads the main file and, for scripted SPS packages, bundles
 * extra files. The WSUS path also deletes older packages with the same hash or VPM id and creates
 * an SDP file before publishing. Its static entry point is shared with DeployAgentWorkItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Welrotec.IntuneWinPublish.Authentication;
using WorkSpaceOne;
using WorkSpaceOne.Models.WorkSpaceOne;
using Welrotec.SVM.Patch.Daemon.Intune;
using Microsoft.UpdateServices.Administration;
using Welrotec.SVM.Patch.Daemon.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    internal class PublishPackageWorkItem : DaemonWorkItem
    {
        private readonly PublishPackageTaskData _data;

        public PublishPackageWorkItem(TaskResponse task)
            : base(task)
        {
            GetData(out _data);
        }

        public override Task<WorkResult> ExecuteAsync(IServiceProvider services)
        {
            // Filename required for uploading
            if (_data.SpsPackageType != SpsPackageType.Uninstall &&
                string.IsNullOrWhiteSpace(_data.PackageFilename))
            {
                // The name comes from the local path when one is set, and otherwise from the last
                // URI segment. A URI path ending "/files/app.msi" gives "app.msi". If there is no
                // URI either, the name stays null.
                _data.PackageFilename = string.IsNullOrWhiteSpace(_data.PackageLocalPath)
                    ? _data.PackageUri?.Segments.Last()
                    : Path.GetFileName(_data.PackageLocalPath);
            }

            return PublishPackage(services);
        }

        /// <summary>
        /// Checks if it's a intune connection or a WS1 connection and publishes the package to that system instead.
        /// </summary>
        /// <param name="services">Configuration</param>
        /// <returns>Result  of the publish operation</returns>
        /// <exception cref="WorkExecutionException"></exception>
        public Task<WorkResult> PublishPackage(IServiceProvider services)
        {
            // Intune and WS1 are checked explicitly. Any other distribution system falls through
            // to the WSUS publishing path.
            IDaemonConfig config = services.GetService<IDaemonConfig>();
            if (config.DistributionTo == DistributionSystem.Intune)
            {
                return PublishIntunePackageAsync(services, config);
            }
            
            if(config.DistributionTo == DistributionSystem.WS1)
            {
                return PublishWorkSpaceOnePackageAsync(services);
            }

            return PublishPackageAsync(services, _task, _data);
        }

        /// <summary>
        /// Publishes the package to WSUS and returns the new package id with the server name. Older
        /// packages are deleted first, then the file is cached, its SDP file is created, and the
        /// package is published. This mutates data, because PackageLocalPath may be set from a
        /// signed file.
        /// </summary>
        public static async Task<WorkResult> PublishPackageAsync(IServiceProvider services, TaskResponse task, PublishPackageTaskData data)
        {
            ValidatePackage(data);
            // A package with no vendor patch module id is treated as an SPS package, and this flag
            // selects both the matching marker and the file handling.
            var spsPackage = string.IsNullOrEmpty(data.VendorPatchModuleId);
            var cache = services.GetService<IFileCache>();
            var config = services.GetService<IDaemonConfig>();

            // The marker is later required to be followed by "\n" or "<". This stops a hash or id
            // that is a prefix of a longer value from matching: "\ncsi_vpm_id:12" must not match
            // "\ncsi_vpm_id:123".
            string matchProduct = spsPackage ?
                $"\ncsi_package_sha1_hash:{data.PackageSha1Hash}":
                $"\ncsi_vpm_id:{data.VendorPatchModuleId}";
            var wsus = services.GetService<IWsusApi>();
            foreach (var u in wsus.GetUpdates(UpdateSources.Other).Where(u => u.Description.Contains(matchProduct + "\n") ||
                                                 u.Description.Contains(matchProduct + "<")).ToList())
            {
                try
                {
                    // Whether the package's files are also removed is controlled by configuration.
                    // The cache category for the deleted update id is cleared so that stale signed
                    // files are not reused.
                    wsus.DeletePackage(u.Id, config.WsusPkgFileCleanup);
                    DaemonLogger.Log.DeletedOldPackage(u.Title, u.Id.ToString());

                    // Remove any cached and signed temp files for this package
                    cache.RemoveEntriesByCategory(u.Id);
                }
                catch (WsusObjectNotFoundException)
                {
                    // Ignore - AWUC must have removed it
                }
            }

            if (config.GetExternalSigning())
            {
                // With external signing, a package that has no local file takes a newly signed
                // file keyed by the package GUID. This happens before caching, so
                // CachePackageAsync then sees a local path and uses it.
                if (string.IsNullOrWhiteSpace(data.PackageLocalPath))
                {
                    // Get signed .exe to house the msi
                    var signer = services.GetService<IFileSigner>();
                    ISignedFile file = signer.GetNewSignedFile(data.PackageGuid);
                    if (file == null)
                    {
                        // No signed file returned - error condition
                        throw new WorkExecutionException("No signed package file found.");
                    }
                    data.PackageLocalPath = file.Path;
                }
            }
            var fileEntry = await GetPackageFile(services, task, data, cache, config, spsPackage);
            var sdpFileEntry = CreateSdpFile(services, task, data, fileEntry);

            IPackageInfo package = await wsus.PublishPackageAsync(fileEntry, sdpFileEntry, data);

            // Remove temporary exe (deal with vendor npaction exe upload that required to be signed)
            if (!string.IsNullOrWhiteSpace(data.PackageLocalPath))
            {
                services.GetService<IFileSigner>().RemoveTemporaryFiles(data.PackageLocalPath);
            }
            // The package id is returned as a string together with the WSUS server name, so the
            // caller knows where it was published.
            return WorkResult.FromData(new PublishPackageTaskUpdate {PackageId = package.Id.ToString(), WsusServer = wsus.ServerName},
                DaemonTaskStatus.Complete);
        }

        /// <summary>
        /// Returns the file to publish, or throws if none could be produced.
        /// </summary>
        private static async Task<IFileCacheEntry> GetPackageFile(IServiceProvider services, TaskResponse task,
            PublishPackageTaskData data, IFileCache cache, IDaemonConfig config, bool bSpsPackage)
        {
            IFileCacheEntry fileEntry = null;
            // An SPS uninstall package has nothing to download, so its main file is skipped. VPM
            // packages always fetch their file.
            if (!bSpsPackage || data.SpsPackageType != SpsPackageType.Uninstall)
            {
                fileEntry = await CachePackageAsync(services, task, data);
            }

            // The SPS wrapper is built only for scripted SPS packages without external signing.
            // Each additional package is downloaded if it has no local path, and copied into the
            // cache under the package GUID otherwise. The main entry, which may be null for an
            // uninstall, is then replaced with the built file.
            if (!config.GetExternalSigning() && bSpsPackage && data.SpsScript != null)
            {
                IList<IFileCacheEntry> additionalFiles = new List<IFileCacheEntry>();
                foreach (var package in data.AdditionalPackages)
                {
                    if (string.IsNullOrWhiteSpace(package.PackageLocalPath))
                    {
                        additionalFiles.Add(
                            await DownloadFileAsync(services, package.PackageUri, task.TaskId, data.PackageGuid,
                                package.PackageFilename, package.PackageSha1Hash));
                    }
                    else
                    {
                        // copy path to cache
                        additionalFiles.Add(
                            cache.CopyLocalFile(package.PackageLocalPath,
                                new FileCacheOptions(task.TaskId, data.PackageGuid, package.PackageFilename)));
                    }
                }
                fileEntry = BuildSpsFile(services, task, data.PackageGuid, data.SpsScript, fileEntry, additionalFiles);
            }
            // This covers the SPS uninstall case without a script, where no file was produced.
            if(fileEntry == null)
            {
                throw new WorkExecutionException("No package file found.");
            }
            return fileEntry;
        }

        /// <summary>
        /// Publishes through the Intune API after checking that client id, secret and tenant are
        /// all configured.
        /// </summary>
        public async Task<WorkResult> PublishIntunePackageAsync(IServiceProvider services, IDaemonConfig config)
        {
            ValidatePackage(_data);

            if (!HasIntuneConnection(config))
            {
                throw new WorkExecutionException("Intune Connection details are not configured.");
            }
            // Object ids are split on commas without trimming, so "a,b" gives ["a","b"], and an
            // empty setting gives an empty list.
            IntuneDeploymentData intuneConfig = new IntuneDeploymentData
            {
                ClientId = config.ClientId,
                ClientSecret = config.ClientSecret,
                TenantId = config.TenantId,
                AppCategory = config.AppCategory,
                MaxDetectionRules = config.MaxDetectionRules,
                IntuneObjectIds = !string.IsNullOrEmpty(config.IntuneObjectId) ? config.IntuneObjectId.Split(',').ToList() : new List<string>(),
            };
            var cache = services.GetService<IFileCache>();
            bool spsPackage = string.IsNullOrEmpty(_data.VendorPatchModuleId);
            var fileEntry = await GetPackageFile(services, _task, _data, cache, config, spsPackage);

            var api = new IntuneApi();
            return await api.PublishIntunePackageAsync(services, _task, _data, intuneConfig, fileEntry);
        }

        /// <summary>
        /// Publishes to WS1. An application with the same bundle id and version is looked up first,
        /// to decide between an update and a fresh publish.
        /// </summary>
        private async Task<WorkResult> PublishWorkSpaceOnePackageAsync(IServiceProvider services)
        {
            ValidatePackage(_data);
            var workspaceOneApi = services.GetService<IWs1Api>();
            var config = services.GetService<IDaemonConfig>();
            var cache = services.GetService<IFileCache>();
            bool spsPackage = string.IsNullOrEmpty(_data.VendorPatchModuleId);
            var fileEntry = await GetPackageFile(services, _task, _data, cache, config, spsPackage);

            WorkSpaceOneAppData appData = workspaceOneApi.BuildApplicationData(fileEntry, _data);
            var foundAppId = await Task.Run( () => { return workspaceOneApi.FindApplicationAsync(appData.BundleId, appData.AppVersion); });

            // When a matching application exists, a VPM package updates it in place and returns.
            // An SPS package instead deletes it and falls through to create a new application.
            if (!string.IsNullOrEmpty(foundAppId))
            {
                if (!spsPackage)
                {
                    return await Task.Run(() => { return workspaceOneApi.UpdateApplicationAsync(foundAppId, appData); });
                }
                else
                {
                    // WS1 does not support update of SPS packages
                    // We delete the old package and create a new one
                    await Task.Run(() => { return workspaceOneApi.DeleteApplicationAsync(foundAppId); });
                }
            }

            // Create new Application here
            return await Task.Run(() => { return workspaceOneApi.PublishPackageAsync(fileEntry, appData); });

        }

        /// <summary>
        /// Each package must carry a template id, VPM id or wizard id, unless it is an agent
        /// deployment. Template id and VPM id together are rejected, while a wizard id may
        /// accompany either.
        /// </summary>
        internal static void ValidatePackage(PublishPackageTaskData data)
        {
            bool bNPActionPackage = !string.IsNullOrEmpty(data.TemplateId);
            bool bVpmPackage = !string.IsNullOrEmpty(data.VendorPatchModuleId);
            bool bWizardPackage = !string.IsNullOrEmpty(data.WizardId);

            if (!bNPActionPackage && !bVpmPackage && !bWizardPackage && data.SpsPackageType != SpsPackageType.AgentDeployment)
            {
                throw new WorkExecutionException("Unknown package type. template_id, vpm_id or wizard_id is not provided.");
            }else if(bNPActionPackage && bVpmPackage)
            {
                throw new WorkExecutionException("Invalid package type. Both template_id and vpm_id are provided.");
            }

        }

        /// <summary>
        /// Produces a cache entry for the main package file. A local path wins and is cached as a
        /// signed file, and the URI is used only when no local path is set.
        /// </summary>
        public static async Task<IFileCacheEntry> CachePackageAsync(IServiceProvider services, TaskResponse task, PublishPackageTaskData data)
        {
            // Prefer local path over download
            if (!string.IsNullOrWhiteSpace(data.PackageLocalPath))
            {
                try
                {
                    // The cached name takes the ".cab" extension, so "setup.exe" becomes
                    // "setup.cab". An ArgumentOutOfRangeException from the signer is reported as
                    // an invalid local path.
                    return services.GetService<IFileSigner>().CacheSignedFile(data.PackageLocalPath, task.TaskId,
                        data.PackageGuid, Path.ChangeExtension(data.PackageFilename, ".cab"));
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new WorkExecutionException($"Invalid local path '{data.PackageLocalPath}' provided.");
                }
            }
            // Otherwise download
            if (data.PackageUri != null)
            {
                // The download is checked against the package's SHA1 hash and filed under the
                // package GUID.
                return await DownloadFileAsync(services, data.PackageUri, task.TaskId, data.PackageGuid, data.PackageFilename, data.PackageSha1Hash);
            }
            DaemonLogger.Log.FileSourceNotSpecified(data.PackageGuid.ToString());
            throw new WorkExecutionException("Could not download: no url provided.");
        }

        /// <summary>
        /// SPS errors from SDP creation are logged against the task and then rethrown as work
        /// execution failures.
        /// </summary>
        private static IFileCacheEntry CreateSdpFile(IServiceProvider services, TaskResponse task, PublishPackageTaskData data, IFileCacheEntry file)
        {
            var wsus = services.GetService<IWsusApi>();
            try
            {
                return wsus.CreateSdpFile(file, task, data);
            }
            catch (Welrotec.SVM.Patch.Daemon.SPS.SpsException e)
            {
                DaemonLogger.Log.TaskFailed(task.TaskId, e);
                throw new WorkExecutionException(e.Message, e);
            }
        }
        /// <summary>
        /// All three of client id, client secret and tenant id must be non-empty for the Intune
        /// connection to count as configured.
        /// </summary>
        private bool HasIntuneConnection(IDaemonConfig config)
        {
            return !string.IsNullOrEmpty(config.ClientId) && !string.IsNullOrEmpty(config.ClientSecret) && !string.IsNullOrEmpty(config.TenantId);
        }
    }
}
