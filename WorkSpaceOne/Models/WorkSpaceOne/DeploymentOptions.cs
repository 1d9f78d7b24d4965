/*
 * Groups deployment settings into when to install, how to install and when the install counts as
 * complete. The constructors create every nested object and criteria list up front, so callers can
 * add criteria or set fields without null checks.
 */
using System.Collections.Generic;

namespace WorkSpaceOne.Models.WorkSpaceOne
{
  public class DeploymentOptions
  {
    public DeploymentOptions()
    {
      HowToInstall = new HowToInstall();
      WhenToInstall = new WhenToInstall();
      WhenToCallInstallComplete = new WhenToCallInstallComplete();
    }

    public WhenToInstall WhenToInstall { get; set; }

    public HowToInstall HowToInstall { get; set; }

    public WhenToCallInstallComplete WhenToCallInstallComplete { get; set; }
  }

  public class WhenToInstall
  {
    public WhenToInstall()
    {
      DataContingencies = new List<IDataContingency>();
    }

    public IList<IDataContingency> DataContingencies { get; set; }
  }

  public class HowToInstall
  {
    public string InstallContext { get; set; }

    public string InstallCommand { get; set; }

    public string DeviceRestart { get; set; }

    /// <summary>
    /// Retry and timeout values stay zero and AdminPrivileges stays false unless they are set.
    /// </summary>
    public int RetryCount { get; set; }

    public int RetryIntervalInMinutes { get; set; }

    public int InstallTimeoutInMinutes { get; set; }

    public bool AdminPrivileges { get; set; }
  }

  public class WhenToCallInstallComplete
  {
    public WhenToCallInstallComplete()
    {
      CriteriaList = new List<IDataContingency>();
    }

    /// <summary>
    /// UseAdditionalCriteria defaults to false even though CriteriaList starts as an empty list.
    /// </summary>
    public bool UseAdditionalCriteria { get; set; }

    public string IdentifyApplicationBy { get; set; }

    public IList<IDataContingency> CriteriaList { get; set; }
  }
}
