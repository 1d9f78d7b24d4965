/*
 * Models criteria as IDataContingency objects. DataContingency holds a criteria type and a logical
 * condition, and each subclass adds one app, file or registry criteria object. AppCriteria and
 * FileCriteria share CriteriaBase's version condition and four long version parts, while
 * RegistryCriteria implements IDataContingency directly with its own version condition string.
 */
namespace WorkSpaceOne.Models.WorkSpaceOne
{
  public class DataContingency  : IDataContingency
  {
    public string CriteriaType { get; set; }

    public string LogicalCondition { get; set; }
  }

  public class AppDataContingency : DataContingency
  {
    public AppCriteria AppCriteria { get; set; }
  }

  public class FileDataContingency : DataContingency
  {
    public FileCriteria FileCriteria { get; set; }
  }

  public class RegistryDataContingency : DataContingency
  {
    public RegistryCriteria RegistryCriteria { get; set; }
  }

  public class CriteriaBase
  {
    public string VersionCondition { get; set; }

    public long MajorVersion { get; set; }

    public long MinorVersion { get; set; }

    public long RevisionNumber { get; set; }

    public long BuildNumber { get; set; }
  }

  public class AppCriteria : CriteriaBase
  {
    public string ApplicationIdentifier { get; set; }
  }

  public class FileCriteria : CriteriaBase
  {
    public string Path { get; set; }

    public string ModifiedOn { get; set; }
  }

  public class RegistryCriteria : IDataContingency
  {
    public string ApplicationIdentifier { get; set; }

    public string VersionCondition { get; set; }

    public string Path { get; set; }
  }
}
