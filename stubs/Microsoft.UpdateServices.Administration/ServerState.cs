// Stand-in's own records: what the WSUS stand-in keeps of one server, saved as XML (XmlSerializer) in its state file
// (see UpdateServer.cs). Not part of Microsoft's API; public only because XmlSerializer needs it.
using System;
using System.Collections.Generic;

namespace Microsoft.UpdateServices.Administration
{
    public class ServerState
    {
        public Guid ServerId { get; set; }
        public List<GroupRecord> Groups { get; } = new List<GroupRecord>();
        public List<ComputerRecord> Computers { get; } = new List<ComputerRecord>();
        public List<UpdateRecord> Updates { get; } = new List<UpdateRecord>();
    }

    public class GroupRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary> Guid.Empty for All Computers </summary>
        public Guid ParentId { get; set; }
    }

    public class ComputerRecord
    {
        public string Id { get; set; }
        public string FullDomainName { get; set; }
        public string IPAddress { get; set; }
        public List<Guid> GroupIds { get; } = new List<Guid>();
        /// <summary> What the computer reported per update; updates it reported nothing for count as Unknown </summary>
        public List<InstallationRecord> States { get; } = new List<InstallationRecord>();
    }

    public class InstallationRecord
    {
        public Guid UpdateId { get; set; }
        public UpdateInstallationState State { get; set; }
    }

    public class UpdateRecord
    {
        /// <summary> The package as read back from the published SDP file </summary>
        public SoftwareDistributionPackage Package { get; set; }
        public List<string> ContentFiles { get; } = new List<string>();
        public bool PublishedSigned { get; set; }
        public List<ApprovalRecord> Approvals { get; } = new List<ApprovalRecord>();
    }

    public class ApprovalRecord
    {
        public Guid GroupId { get; set; }
        public UpdateApprovalAction Action { get; set; }
        public DateTime Deadline { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
