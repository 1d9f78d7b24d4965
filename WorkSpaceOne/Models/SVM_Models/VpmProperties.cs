/*
 * Maps a JSON object's tasks array to SvmTask entries, starting with an empty list when the key is
 * absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.SVM_Models
{
  public class VpmProperties
  {
    public VpmProperties()
    {
      Tasks = new List<SvmTask>();
    }

    [JsonProperty("tasks")]
    public IList<SvmTask> Tasks { get; set; }
  }
}
