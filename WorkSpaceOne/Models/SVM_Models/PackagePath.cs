/*
 * Maps one package_paths JSON entry, made up of an array of numeric folder keys and a path string.
 */
using Newtonsoft.Json;

namespace WorkSpaceOne.Models.SVM_Models
{
  public class PackagePath
  {
    [JsonProperty("csidls")]
    public int[] Csidls { get; set; }

    [JsonProperty("path_data")]
    public string FilePath { get; set; }
  }
}
