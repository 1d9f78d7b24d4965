/*
 * Contract for turning a package file path and a task-data string into WorkSpaceOneAppData.
 */
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne
{
    public interface IWorkSpaceOneJsonBuilder
    {
        WorkSpaceOneAppData BuildWorkSpaceOneAppData(string packageFilePath, string svmTaskData);
    }
}
