/*
 * Lists the groups visible through Microsoft Graph as display-name and id pairs, using credentials
 * built from the Intune deployment data. A token is obtained once, then every Graph request made
 * by the client carries it as a bearer header, and the paged group listing is read through to the
 * last page.
 */
using Welrotec.IntuneWinPublish;
using Welrotec.IntuneWinPublish.Authentication;
using Welrotec.IntuneWinPublish.Extensions;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace Welrotec.SVM.Patch.UI.Intune
{
    public class AssignmentGroup
    {
        public List<GroupItem> GetAssignmentGroups(IntuneDeploymentData deploymentData)
        {
            List<GroupItem> groups = new List<GroupItem>();
            try
            {
                GraphApiAuthContext authContext = new GraphApiAuthContext(deploymentData);
                GraphApiAuthClient authClient = new GraphApiAuthClient();
                // Runs the async token request to completion on this thread; a null result leaves
                // the bearer header with no token.
                var authResult = AsyncExecutor.RunSync(() => authClient.GetAccessTokenAsync(authContext)).Cast<AuthResponse>();

                GraphServiceClient client = new GraphServiceClient(
                        "https://graph.microsoft.com/v1.0",
                        new DelegateAuthenticationProvider(
                            (requestMessage) =>
                            {
                                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult?.AuthToken);
                                return System.Threading.Tasks.Task.FromResult(0);
                            }));

                IGraphServiceGroupsCollectionPage result = AsyncExecutor.RunSync(() => client.Groups.Request().GetAsync());

                while (result != null)
                {
                    foreach (Group group in result)
                    {
                        groups.Add(new GroupItem()
                        {
                            DisplayName = group.DisplayName,
                            Id = group.Id,
                        });
                    }
                    // Follows each next-page link until Graph reports none, so the groups from all
                    // pages end up in one list in the order they were returned.
                    result = result.NextPageRequest == null ? null : AsyncExecutor.RunSync(() => result.NextPageRequest.GetAsync());
                }
            }
            catch (Exception)
            {
                // Any failure propagates to the caller, and no partial list is returned.
                throw;
            }
            return groups;
        }
    }

    public class GroupItem
    {
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }

}
