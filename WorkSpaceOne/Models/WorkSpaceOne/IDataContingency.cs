namespace WorkSpaceOne.Models.WorkSpaceOne
{
  /// <summary>
  /// Marker interface with no members. It lets different contingency kinds share one list.
  /// </summary>
  public interface IDataContingency
  {
  }
}
