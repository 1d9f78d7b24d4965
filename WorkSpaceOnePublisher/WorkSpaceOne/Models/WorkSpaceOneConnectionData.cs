/*
 * Connection settings and Authorization header builders for the remote API. The abstract base
 * holds the server URL and tenant id, and records a successful Validate in _validated. The Basic
 * and certificate subclasses check their own fields first, then call base.Validate, which is the
 * only place the flag is set. For certificate data, Validate must run before
 * getAuthorizationHeader, because Validate is what loads Certificate through the supplied
 * callback.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WorkSpaceOnePublisher;
using WorkSpaceOnePublisher.Models;

namespace WorkSpaceOne.Models
{
	public abstract class WorkSpaceOneConnectionData: IWorkSpaceOneConnectionData
	{
		/// <summary>
		/// Set only after every check passes, so a Validate that threw is repeated in full on the
		/// next call.
		/// </summary>
		protected bool _validated;
		public abstract string getAuthorizationHeader(Uri url);

		public WorkSpaceOneConnectionData(Uri serverUrl, string tenantId)
		{
			this.ServerUrl = serverUrl;
			this.TenantId = tenantId;
		}
		public Uri ServerUrl { get; set; }

		public string TenantId { get; }

		public virtual void Validate()
		{

			if(!_validated)
			{
				if (this.ServerUrl == null)
				{
					throw new WorkspaceOnePublisherException("Invalid Workspace ONE connection parameter: Server is not specified.");
				}

				if(string.IsNullOrEmpty(this.TenantId))
				{
					throw new WorkspaceOnePublisherException("Invalid Workspace ONE connection parameter: Tenant ID/API key is not specified.");
				}

				_validated = true;
			}

		}
	}

	public class WorkSpaceOneConnectionDataBasic : WorkSpaceOneConnectionData
	{

		public WorkSpaceOneConnectionDataBasic(Uri serverUrl, string tenantId, string userName, string password)
			: base(serverUrl, tenantId)
		{
			this.UserName = userName;
			this.Password = password;
		}
		public string UserName { get; }

		public string Password { get; }


		/// <summary>
		/// Joins user name and password as "user:password", encodes it as ASCII, then Base64. For
		/// example, user "a" and password "b" give "Basic YTpi". Characters outside ASCII become
		/// '?'.
		/// </summary>
		public override string getAuthorizationHeader(Uri url)
		{
			string authInfo = this.UserName + ":" + this.Password;
			byte[] bytes = Encoding.ASCII.GetBytes(authInfo);
			string basicAuth = Convert.ToBase64String(bytes);
			return "Basic " + basicAuth;
		}

		public override void Validate()
		{
			if (!_validated)
			{

				if (string.IsNullOrEmpty(this.UserName))
				{
					throw new WorkspaceOnePublisherException("Invalid Workspace ONE connection parameter: User name for basic authentication is not specified.");
				}

				if (string.IsNullOrEmpty(this.Password))
				{
					throw new WorkspaceOnePublisherException("Invalid Workspace ONE connection parameter: Password for basic authentication is not specified.");
				}

				base.Validate();
			}
		}
	}

	public class WorkSpaceOneConnectionDataCert : WorkSpaceOneConnectionData
	{
		/// <summary>
		/// Lookup supplied by the caller; if it returns null for the thumbprint, Validate throws.
		/// </summary>
		public delegate X509Certificate2 FindCertificateCallBack(string thumbprint);
		private FindCertificateCallBack FindCertificate { get; }

		public WorkSpaceOneConnectionDataCert(Uri serverUrl, string tenantId, string thumbprint, FindCertificateCallBack findCertificate)  
		         : base(serverUrl, tenantId)
		{
			this.Thumbprint = thumbprint;
			this.FindCertificate = findCertificate;
		}


		public string Thumbprint { get; }

		public X509Certificate2 Certificate { get; set; }

		/// <summary>
		/// Signs the URL's AbsolutePath, which leaves out host and query string, as a detached CMS
		/// message that includes only the signer's certificate. A signing time is added on each
		/// call, so every request gets a new header value.
		/// </summary>
		public override string getAuthorizationHeader(Uri url)
		{

			var content = new ContentInfo(Encoding.UTF8.GetBytes(url.AbsolutePath));
			SignedCms signedCms = new SignedCms(content, true);
			CmsSigner signer = new CmsSigner(Certificate)
			{
				IncludeOption = X509IncludeOption.EndCertOnly
			};
			signer.SignedAttributes.Add(new Pkcs9SigningTime());
			signedCms.ComputeSignature(signer);
			return "CMSURL`1 " + Convert.ToBase64String(signedCms?.Encode());
		}

		public override void Validate()
		{
			if (!_validated)
			{

				if (string.IsNullOrEmpty(this.Thumbprint))
				{
					throw new WorkspaceOnePublisherException("Invalid Workspace ONE connection parameter: Thumbprint for certificate-base authentication is not specified.");
				}


				// The certificate is looked up here, not in the constructor. After a successful
				// validation the lookup is not repeated, and the same certificate is reused for
				// every signature.
				this.Certificate = this.FindCertificate(this.Thumbprint);

				if (this.Certificate == null)
				{
					throw new WorkspaceOnePublisherException($"Invalid Workspace ONE connection parameter: Unable to find certificate by thumbprint. Thumbprint: {this.Thumbprint}");
				}

				base.Validate();
			}
		}
	}

}
