/*
 * Package kinds, each tagged with a lowercase Description; Unknown uses -1.
 */
using System.ComponentModel;

namespace WorkSpaceOnePublisher.Enums
{
    enum PackageType
    {
        [Description("Unknown")]
        Unknown = -1,

        [Description("msi")]
        Msi = 0,

        [Description("exe")]
        Exe = 1
    };
}
