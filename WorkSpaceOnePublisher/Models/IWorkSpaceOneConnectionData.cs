/*
 * Supplies the server address, tenant, per-URL authorization header and validation for requests.
 */
using System;

namespace WorkSpaceOnePublisher.Models
{
    public interface IWorkSpaceOneConnectionData
    {
        Uri ServerUrl { get; }
        string TenantId { get; }
        string getAuthorizationHeader(Uri url);
        void Validate();
    }
}
