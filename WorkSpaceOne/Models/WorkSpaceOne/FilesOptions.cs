/*
 * Holds file options: a list of transform files, each a name and blob id fixed at construction,
 * and the uninstall process with its custom script. The constructors create the list and the
 * uninstall objects ahead of time, so WorkSpaceOneHelper.GetFileOptions can fill CustomScript
 * through nested initializers.
 */
using System.Collections.Generic;

namespace WorkSpaceOne.Models.WorkSpaceOne
{
  public class FilesOptions
  {
    public FilesOptions()
    {
      AppTransformsList = new List<AppTransformsList>();
      ApplicationUnInstallProcess = new ApplicationUnInstallProcess();
    }

    public List<AppTransformsList> AppTransformsList { get; set; }

    public ApplicationUnInstallProcess ApplicationUnInstallProcess { get; set; }
  }

  public class AppTransformsList
  {
    /// <summary>
    /// The internal constructor and get-only properties mean each entry's values cannot change
    /// after it is created.
    /// </summary>
    internal AppTransformsList(string fileName, string blobId)
    {
      TransformFileName = fileName;
      TransformBlobId = blobId;
    }

    public string TransformFileName { get; }

    public string TransformBlobId { get; }
  }

  public class ApplicationUnInstallProcess
  {

    internal ApplicationUnInstallProcess()
    {
      CustomScript = new CustomScript();
    }

    public bool UseCustomScript { get; set; }

    public CustomScript CustomScript { get; set; }
  }

  public class CustomScript
  {
    public string CustomScriptType { get; set; }

    public string UninstallCommand { get; set; }
  }
}
