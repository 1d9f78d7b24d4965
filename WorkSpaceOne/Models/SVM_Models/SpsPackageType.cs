/*
 * Explicit values 0 to 3 keep each member's number fixed even if members are reordered.
 */
namespace WorkSpaceOne.Models.SVM_Models
{
    public enum SpsPackageType
    {
        Install = 0,
        Uninstall = 1,
        Custom = 2,
        AgentDeployment = 3
    }
}
