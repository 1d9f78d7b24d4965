/*
 * Holds fixed lookup tables and small factories used when assembling application data. Numeric
 * folder keys map to environment-variable placeholders, and architecture tokens map to processor
 * names. The desktop model and the uninstall settings are built as ready objects, and every lookup
 * goes through GetValueFromKey, so an unknown key gives an empty string.
 */
using System.Collections.Generic;
using WorkSpaceOne.Extensions;
using WorkSpaceOne.Models.SVM_Models;
using WorkSpaceOne.Models.WorkSpaceOne;

namespace WorkSpaceOne.Helpers
{
  internal static class WorkSpaceOneHelper
  {
    /// <summary>
    /// A key with no entry, such as 27, resolves to an empty string.
    /// </summary>
    private static readonly Dictionary<int, string> FilePathDictionary = new Dictionary<int, string>
    {
      { 26, @"%APPDATA%" },
      { 28, @"%LOCALAPPDATA%" },
      { 36, @"%SYSTEMROOT%" },
      { 38, @"%PROGRAMFILES%" },
      { 40, @"%USERPROFILE%" },
      { 42, @"%PROGRAMFILES(X86)%" }
    };

    /// <summary>
    /// both32and64 maps to x86; an unknown or null token gives an empty string, which BundleId then
    /// drops.
    /// </summary>
    private static readonly Dictionary<string, string> ArchitectureDictionary = new Dictionary<string, string>
    {
      { "only64", "x64" },
      { "only32", "x86" },
      { "both32and64", "x86" },
    };

    internal static string GetPathVariable(int pathKey)
    {
      return FilePathDictionary.GetValueFromKey(pathKey);
    }

    internal static string GetSupportedArchitecture(string key)
    {
      return ArchitectureDictionary.GetValueFromKey(key);
    }

    internal static SupportedModel GetSupportedModel()
    {
      var model = new Model { ModelId = Constants.DesktopModelId, ModelName = Constants.DesktopModelName };
      // The collection initializer adds the model to the list that the SupportedModel constructor
      // has already created.
      return new SupportedModel { Model = { model } };
    }

    internal static FilesOptions GetFileOptions(SvmTaskData svmData)
    {
      // The nested CustomScript initializer fills the instance that the
      // ApplicationUnInstallProcess constructor creates.
      var appUnInstallProcess = new ApplicationUnInstallProcess
      {
        UseCustomScript = true,
        CustomScript = { CustomScriptType = "INPUT", UninstallCommand = svmData.UninstallCommandLine }
      };
      return new FilesOptions { ApplicationUnInstallProcess = appUnInstallProcess };
    }
  }
}
