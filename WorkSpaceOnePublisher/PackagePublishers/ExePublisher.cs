/*
 * Publisher chosen for .exe packages; it uses the base class behavior unchanged.
 */
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOnePublisher.PackagePublishers
{
    internal class ExePublisher : PackagePublisherBase
    {
        internal ExePublisher(IWorkSpaceOneConnectionData connectionData) : base(connectionData)
        {
        }
    }
}
