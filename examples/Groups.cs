// Example for the configuration UI's group list (006): the Azure AD groups that Intune assignments can target,
// read from the cloud stand-in (stubs/Cloud), which this example starts and reaches through https_proxy.
using System;
using Stubs.Cloud;
using Welrotec.IntuneWinPublish.Authentication;
using Welrotec.SVM.Patch.UI.Intune;

static class Groups
{
    public static void Run()
    {
        using (var cloud = new CloudStandIn())
        {
            cloud.RegisterApplication("contoso-tenant", "svm-patch-client", "client-secret");
            cloud.AddGroup("Workstations");
            cloud.AddGroup("Servers");
            cloud.Start();
            cloud.SetProxyEnvironment();

            var data = new IntuneDeploymentData { TenantId = "contoso-tenant", ClientId = "svm-patch-client", ClientSecret = "client-secret" };
            foreach (var group in new AssignmentGroup().GetAssignmentGroups(data))
                Console.WriteLine(group.DisplayName + " " + group.Id);
        }
    }
}
