using System.Collections.Generic;
using Stubs.Cloud;
using Welrotec.IntuneWinPublish.Authentication;
using Xunit;

namespace Welrotec.Tests.Intune
{
	// One cloud stand-in for the whole test process (ADAL keeps its HTTP client, so the proxy must not move);
	// the tests that use it run one after another in the "Cloud" collection.
	internal static class Cloud
	{
		internal const string Tenant = "5f1e2d3c-0000-4000-8000-00000000cafe";
		internal const string ClientId = "0b9c8d7e-0000-4000-8000-0000000000a1";
		internal const string Secret = "s3cret~value";

		internal static readonly CloudStandIn StandIn = Start();

		static CloudStandIn Start()
		{
			var standIn = new CloudStandIn();
			standIn.Start();
			// The proxy environment is set once, after the server has started, and is never moved,
			// because ADAL keeps its first HTTP client.
			standIn.SetProxyEnvironment();
			standIn.RegisterApplication(Tenant, ClientId, Secret);
			// With two items per page, any listing of three or more items spans several pages.
			standIn.PageSize = 2;
			return standIn;
		}

		internal static IntuneDeploymentData Data(string category = null, List<string> groups = null, string clientId = ClientId) => new IntuneDeploymentData
		{
			TenantId = Tenant,
			ClientId = clientId,
			ClientSecret = Secret,
			AppCategory = category,
			IntuneObjectIds = groups ?? new List<string>()
		};
	}

	[CollectionDefinition("Cloud")]
	public class CloudCollection
	{
	}
}
