/*
 * Names six existence checks for applications, files and registry entries; each Description
 * repeats its member name exactly.
 */
using System.ComponentModel;

namespace WorkSpaceOne.Enums
{
    public enum CriteriaType
    {
        [Description("AppExists")]
        AppExists,
        [Description("AppDoesNotExist")]
        AppDoesNotExist,
        [Description("FileExists")]
        FileExists,
        [Description("FileDoesNotExist")]
        FileDoesNotExist,
        [Description("RegistryExists")]
        RegistryExists,
        [Description("RegistryDoesNotExist")]
        RegistryDoesNotExist
    };
}
