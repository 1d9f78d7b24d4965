/*
 * Publisher chosen for .msi packages; it uses the base class behavior unchanged.
 */
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.PackagePublishers
{
    internal class MsiPublisher : PackagePublisherBase
    {
        internal MsiPublisher(IWorkSpaceOneConnectionData connectionData) : base(connectionData)
        {
        }
    }
}
