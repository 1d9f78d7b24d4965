using Newtonsoft.Json;
using Welrotec.IntuneWinPublish.Lob.Win32;

namespace Welrotec.IntuneWinPublish.Converter
{
    // Builds the Intune Win32 app to publish from an SVM publish_package task (task JSON with its "data").
    public class IntuneJsonBuilder
    {
        private readonly string _svmTaskJson;

        public IntuneJsonBuilder(string svmTaskJson)
        {
            _svmTaskJson = svmTaskJson;
        }

        public IntuneWin32MobileApp GetIntuneJson(string sourceFile, string extension)
        {
            var task = JsonConvert.DeserializeObject<SVMTask>(_svmTaskJson);
            // The task id sits outside "data" and SvmData ignores it in JSON, so it is copied in
            // for the package description.
            task.SvmData.TaskId = task.TaskId;

            return new SvmDataConverter().GetIntunePublishData(task.SvmData, sourceFile, extension);
        }
    }
}
