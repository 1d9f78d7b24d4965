/*
 * Turns enum choices, a version and a path or identifier into the criteria objects that the
 * deployment option builders chain into lists. Each internal method builds a private criteria
 * object, then wraps it with a criteria type and a logical condition, both stored as the strings
 * returned by GetDescription. The task data given to the constructor supplies the product code and
 * the application version, and only the app-exists case reads them. File and registry callers pass
 * in their own version, identifier and path.
 */
using System;
using WorkSpaceOne.Enums;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Builders
{
    internal class DataContingencyBuilder
    {
        /// <summary>
        /// Read only by the app-exists path, for its product code and application version.
        /// </summary>
        private readonly SvmTaskData _svmData;

        internal DataContingencyBuilder(SvmTaskData svmData)
        {
            _svmData = svmData;
        }

        /// <summary>
        /// Takes no version or identifier of its own: both come from the task data, so this
        /// criterion compares the product code against ApplicationVersion using the given
        /// condition.
        /// </summary>
        internal AppDataContingency GetAppExistsDataContingency(VersionConditionType versionConditionType,
            LogicalConditionType logicalConditionType)
        {
            var dataContingency = new AppDataContingency
            {
                AppCriteria = GetAppCriteria(_svmData.ApplicationVersion, versionConditionType),
                CriteriaType = CriteriaType.AppExists.GetDescription(),
                LogicalCondition = logicalConditionType.GetDescription()
            };

            return dataContingency;
        }
        /// <summary>
        /// The criteria type is left to the caller; the builders shown always pass FileExists.
        /// </summary>
        internal FileDataContingency GetFileExistsDataContingency(Version version,
            VersionConditionType condition,
            string path,
            CriteriaType criteriaType,
            LogicalConditionType logicalConditionType)
        {
            var fileCriteria = GetFileCriteria(version, condition, path);
            var dataContingency = new FileDataContingency()
            {
                CriteriaType = criteriaType.GetDescription(),
                FileCriteria = fileCriteria,
                LogicalCondition = logicalConditionType.GetDescription()
            };

            return dataContingency;
        }

        /// <summary>
        /// Unlike the file case, the criteria type here is fixed to RegistryExists.
        /// </summary>
        internal RegistryDataContingency GetRegistryExistsDataContingency(VersionConditionType condition,
            string appId,
            string path,
            LogicalConditionType logicalConditionType)
        {
            var registryCriteria = GetRegistryCriteria(condition, appId, path);
            var dataContingency = new RegistryDataContingency
            {
                CriteriaType = CriteriaType.RegistryExists.GetDescription(),
                RegistryCriteria = registryCriteria,
                LogicalCondition = logicalConditionType.GetDescription()
            };

            return dataContingency;
        }

        /// <summary>
        /// Copies all four version parts. Parts that a System.Version was created without come
        /// through as -1; for example, new Version(5, 2) gives a build and revision of -1.
        /// </summary>
        private AppCriteria GetAppCriteria(Version version, VersionConditionType versionConditionType)
        {
            var criteria = new AppCriteria
            {
                ApplicationIdentifier = _svmData.ProductCode,
                VersionCondition = versionConditionType.GetDescription(),
                MajorVersion = version.Major,
                MinorVersion = version.Minor,
                BuildNumber = version.Build,
                RevisionNumber = version.Revision
            };

            return criteria;
        }

        private FileCriteria GetFileCriteria(Version version, VersionConditionType condition, string path)
        {
            return new FileCriteria
            {
                Path = path,
                VersionCondition = condition.GetDescription(),
                MajorVersion = version.Major,
                MinorVersion = version.Minor,
                BuildNumber = version.Build,
                RevisionNumber = version.Revision,
                ModifiedOn = "2000-01-01"
            };
        }

        /// <summary>
        /// Sets no version numbers, only the condition text, the identifier and the path.
        /// </summary>
        private RegistryCriteria GetRegistryCriteria(VersionConditionType condition, string appId, string path)
        {
            var registryCriteria = new RegistryCriteria
            {
                ApplicationIdentifier = appId,
                Path = path,
                VersionCondition = condition.GetDescription()
            };
            return registryCriteria;
        }
    }
}
