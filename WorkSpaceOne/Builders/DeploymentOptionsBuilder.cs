/*
 * Picks the deployment option builder for the task data: anything not flagged as a VPM package
 * goes to the SPS builder, and the rest goes to the VPM builder.
 */
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Builders
{
    internal class DeploymentOptionsBuilder
    {
        private readonly SvmTaskData _svmData;

        internal DeploymentOptionsBuilder(SvmTaskData svmData)
        {
            _svmData = svmData;
        }

        internal DeploymentOptions GetDeploymentOptions()
        {
            // A new builder is made on each call, so the package paths are resolved again every
            // time.
            if (!_svmData.IsVpmPackage)
            {
                return new SpsDeploymentOptionsBuilder(_svmData).GetDeploymentOptions();
            }

            return new VpmDeploymentOptionsBuilder(_svmData).GetDeploymentOptions();
        }
    }
}
