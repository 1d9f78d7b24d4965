using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.SVM_Models
{
  public class VpmProperties
  {
    public VpmProperties()
    {
      Tasks = new List<Task>();
    }

    [JsonProperty("tasks")]
    public IList<Task> Tasks { get; set; }
  }
}
