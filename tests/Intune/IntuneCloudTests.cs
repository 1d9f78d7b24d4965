/*
 * Runs the Intune plugin's connection test, app deletion and group listing against the shared
 * Cloud.StandIn server, using the tenant, client and secret registered there. Each token comes
 * from GraphApiAuthClient, so every check depends on those registered credentials. An unregistered
 * client id is used to reach the failure paths.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs.Cloud;
using Welrotec.IntuneWinPublish;
using Welrotec.IntuneWinPublish.Authentication;
using Welrotec.IntuneWinPublish.GraphApi;
using Welrotec.SVM.Patch.UI.Intune;
using Xunit;

namespace Welrotec.Tests.Intune
{
	[Collection("Cloud")]
	public class IntuneCloudTests
	{
		[Fact]
		public async Task TestConnection_RegisteredCredentialsSucceed_UnknownClientIdAnswersTheMappedMessage()
		{
			var plugin = new IntunePlugin();

			var registered = await plugin.TestConnection(Cloud.Data());
			// An unregistered client id makes the token request fail, and the test expects code
			// 700016 with the text Constants.AuthErrorMap holds for it, not the server's own
			// message.
			var unknown = await plugin.TestConnection(Cloud.Data(clientId: "11111111-0000-4000-8000-000000000000"));

			Assert.True(registered.Success, registered.ErrorMessage);
			Assert.False(unknown.Success);
			Assert.Equal("700016", unknown.ErrorCode);
			Assert.Equal(Constants.AuthErrorMap["700016"], unknown.ErrorMessage);
		}

		[Fact]
		public async Task DeleteApplicationAsync_DeletesTheApp_AndAnswersAnErrorForAnUnknownId()
		{
			var token = ((AuthResponse)await new GraphApiAuthClient().GetAccessTokenAsync(new GraphApiAuthContext(Cloud.Data()))).AuthToken;
			var app = new StoredApp(new JObject { ["@odata.type"] = "#microsoft.graph.win32LobApp", ["id"] = "app-to-delete", ["displayName"] = "Old" });
			Cloud.StandIn.Apps.Add(app.Id, app);
			var client = new GraphApiClient(token, new MessageContext(_ => { }));

			var deleted = await client.DeleteApplicationAsync(app.Id);
			// The second delete targets an app the first call already removed, so it covers the
			// unknown-id case.
			var unknown = await client.DeleteApplicationAsync(app.Id);

			Assert.True(deleted.Success, deleted.ErrorMessage);
			Assert.False(Cloud.StandIn.Apps.ContainsKey(app.Id));
			Assert.False(unknown.Success);
			Assert.Contains("ResourceNotFound", unknown.ErrorMessage);
		}

		[Fact]
		public void GetAssignmentGroups_ListsTheGroupsOfEveryPage()
		{
			var ids = Enumerable.Range(0, 3).Select(i => Cloud.StandIn.AddGroup("Group " + i)).ToList();

			var groups = new AssignmentGroup().GetAssignmentGroups(Cloud.Data());

			// PageSize is 2 and at least three groups exist, so the listing only matches if
			// GetAssignmentGroups reads past the first page.
			Assert.True(Cloud.StandIn.Groups.Count > Cloud.StandIn.PageSize);
			Assert.Equal(Cloud.StandIn.Groups.Select(g => (string)g["id"] + "=" + g["displayName"]), groups.Select(g => g.Id + "=" + g.DisplayName));
			Assert.ThrowsAny<System.Exception>(() => new AssignmentGroup().GetAssignmentGroups(Cloud.Data(clientId: "unknown-client")));
		}
	}
}
