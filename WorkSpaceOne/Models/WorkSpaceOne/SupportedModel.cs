/*
 * Wraps a list of id-and-name models, created empty so that WorkSpaceOneHelper can add to it by
 * initializer.
 */
using System.Collections.Generic;

namespace WorkSpaceOne.Models.WorkSpaceOne
{
  public class SupportedModel
  {
    public SupportedModel()
    {
      Model = new List<Model>();
    }
    public List<Model> Model { get; set; }
  }

  public class Model
  {
    public int ModelId { get; set; }

    public string ModelName { get; set; }
  }
}
