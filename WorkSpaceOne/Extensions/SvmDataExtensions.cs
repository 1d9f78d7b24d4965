/*
 * Maps task data onto the application record. It fills in fixed values, takes architecture, model
 * and file options from the helper, and gets the deployment options from the builders.
 */
using WorkSpaceOne.Builders;
using WorkSpaceOne.Helpers;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Extensions
{
    internal static class SvmDataExtensions
    {
        internal static WorkSpaceOneAppData GetWorkSpaceOneAppData(this SvmTaskData svmData)
        {
            var appData = new WorkSpaceOneAppData
            {
                ApplicationName = svmData.ApplicationDisplayName,
                ApplicationUniqueId = svmData.ApplicationUniqueId,
                ApplicationSource = 9,
                BundleId = svmData.BundleId,
                UploadViaLink = true,
                ActualFileVersion = svmData.ApplicationVersion.ToString(),
                Criticality = svmData.Criticality == 0 ? -1 : 5 - svmData.Criticality,
                ImportSource = "Enterprise",
                DeviceType = Constants.Desktop,
                BuildVersion = svmData.ProductCode ?? svmData.ApplicationVersion.ToString(),
                AppVersion = svmData.ApplicationVersion.ToString(),
                PushMode = "OnDemand",
                SupportedProcessorArchitecture = WorkSpaceOneHelper.GetSupportedArchitecture(svmData.Architecture),
                SupportedModels = WorkSpaceOneHelper.GetSupportedModel(),
                DeploymentOptions = svmData.GetDeploymentOptions(),
                FilesOptions = WorkSpaceOneHelper.GetFileOptions(svmData)
            };
            return appData;
        }

        internal static DeploymentOptions GetDeploymentOptions(this SvmTaskData svmData)
        {
            // A new builder is made on each call, and it picks the VPM or non-VPM path from the
            // task data.
            var builder = new DeploymentOptionsBuilder(svmData);

            return builder.GetDeploymentOptions();
        }
    }
}
