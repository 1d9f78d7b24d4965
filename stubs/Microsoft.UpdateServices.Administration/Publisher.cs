// Stand-in for the WSUS administration API's publisher (IUpdateServer.GetPublisher). Publishing reads the SDP file back,
// takes each installable item's file from the source folder (PublishPackage) or from the signed cabinet
// (PublishSignedPackage), and adds the update, source Other, to the server's saved state, raising ProgressHandler
// events on the way. A missing file fails the publish (FileNotFoundException), as does an update id already published.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.Compression.Cab;

namespace Microsoft.UpdateServices.Administration
{
    internal class Publisher : IPublisher
    {
        private readonly UpdateServer _server;
        private readonly string _sdpFile;

        public Publisher(UpdateServer server, string sdpFile)
        {
            _server = server;
            _sdpFile = sdpFile;
        }

        public event EventHandler<PublishingEventArgs> ProgressHandler;

        /// <summary>
        /// This stub only checks that each item's file exists and records the update, whereas WSUS
        /// packs the content into a cabinet signed with the server's signing certificate and
        /// uploads it.
        /// </summary>
        public void PublishPackage(string sourcePath, string packageDirectoryName)
        {
            var package = ReadPackage();
            var files = package.InstallableItems.Select(i => i.OriginalFileName).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                Progress(PublishingProcessProgressStep.CopyFile, files[i], i, files.Count);
                var path = Directory.Exists(sourcePath) ? Path.Combine(sourcePath, files[i]) : sourcePath;
                if (!File.Exists(path) || Path.GetFileName(path) != files[i])
                {
                    throw new FileNotFoundException(string.Format("{0} not found in {1}", files[i], sourcePath), files[i]);
                }
            }
            Publish(package, files, false);
        }

        /// <summary>
        /// This stub ignores additionalSourcePath, dualSign and httpTimeStamp and publishes as the
        /// two-argument overload does, whereas WSUS uses them for extra content and signing.
        /// </summary>
        public void PublishPackage(string sourcePath, string additionalSourcePath, string packageDirectoryName, bool dualSign, string httpTimeStamp)
        {
            PublishPackage(sourcePath, packageDirectoryName);
        }

        public void PublishSignedPackage(string sourceCabFile, string packageDirectoryName)
        {
            var package = ReadPackage();
            Progress(PublishingProcessProgressStep.ExpandCab, sourceCabFile, 0, 1);
            var files = new CabInfo(sourceCabFile).GetFiles().Select(f => f.Name).ToList();
            var missing = package.InstallableItems.Select(i => i.OriginalFileName).FirstOrDefault(name => !files.Contains(name));
            if (missing != null)
            {
                throw new FileNotFoundException(string.Format("{0} not found in {1}", missing, sourceCabFile), missing);
            }
            Progress(PublishingProcessProgressStep.ExpandCab, sourceCabFile, 1, 1);
            Publish(package, files, true);
        }

        private SoftwareDistributionPackage ReadPackage()
        {
            Progress(PublishingProcessProgressStep.Initializing, _sdpFile, 0, 1);
            var package = new SoftwareDistributionPackage(_sdpFile);
            if (package.InstallableItems.Count == 0)
            {
                throw new InvalidOperationException(_sdpFile + " has no installable item");
            }
            Progress(PublishingProcessProgressStep.Initializing, _sdpFile, 1, 1);
            return package;
        }

        private void Publish(SoftwareDistributionPackage package, List<string> files, bool signed)
        {
            var update = new UpdateRecord { Package = package, PublishedSigned = signed };
            update.ContentFiles.AddRange(files);
            Progress(PublishingProcessProgressStep.PublishPackage, package.Title, 0, 1);
            _server.Add(update);
            Progress(PublishingProcessProgressStep.PublishPackage, package.Title, 1, 1);
        }

        private void Progress(PublishingProcessProgressStep step, string info, long current, long upperBound)
        {
            ProgressHandler?.Invoke(this, new PublishingEventArgs(step, info, current, upperBound));
        }
    }
}
