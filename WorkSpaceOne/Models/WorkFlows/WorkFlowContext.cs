/*
 * Carries task data plus organization and application ids into WorkFlowBuilderFactory; JsonHelper
 * sets only the task data.
 */
using WorkSpaceOne.Models.SVM_Models;

namespace WorkSpaceOne.Models.WorkFlows
{
  public class WorkFlowContext
  {
    public SvmTaskData SvmTaskData { get; set; }
    public string OrganizationUuid { get; set; }
    public string ApplicationUuid { get; set; }  
  }
}
