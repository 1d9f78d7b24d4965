/*
 * Wraps a SoftwareDistributionPackage so that saving it goes through a virtual method; the
 * protected constructor leaves the package unset for subclasses.
 */
using Microsoft.UpdateServices.Administration;

namespace Welrotec.SVM.Patch.Daemon.SPS
{
    internal class SdpWriter
    {
        private readonly SoftwareDistributionPackage Sdp;

        protected SdpWriter() { }

        public SdpWriter(SoftwareDistributionPackage sdp)
        {
            Sdp = sdp;
        }

        public virtual void Save(string packageFile)
        {
            Sdp.Save(packageFile);
        }
    }
}
