/*
 * Builds WorkSpaceOneAppData from a package path and a task JSON string. It parses the JSON into
 * SvmTaskData through JsonHelper and converts the result with the GetWorkSpaceOneAppData
 * extension.
 */
using System;
using WorkSpaceOne.Models.WorkSpaceOne;
using WorkSpaceOne.Helpers;
using WorkSpaceOne.Extensions;

namespace WorkSpaceOne
{
  public class WorkSpaceOneJsonBuilder : IWorkSpaceOneJsonBuilder
  {
    private readonly IServiceProvider _services;

    public WorkSpaceOneJsonBuilder(IServiceProvider services = null)
    {
      _services = services;
    }

    public WorkSpaceOneAppData BuildWorkSpaceOneAppData(string packageFilePath, string svmTaskData)
    {
      return JsonHelper.GetSvmTaskData(packageFilePath, svmTaskData).GetWorkSpaceOneAppData();
    }
  }
}
