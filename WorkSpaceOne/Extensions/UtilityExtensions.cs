/*
 * Turns package path records into path strings by prefixing each FilePath with the path variable
 * of its first CSIDL, if it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WorkSpaceOne.Helpers;
using WorkSpaceOne.Models.SVM_Models;

namespace WorkSpaceOne.Extensions
{
    internal static class UtilityExtensions
    {
        internal static IEnumerable<string> GetResolvedPackagePaths(this IList<PackagePath> paths)
        {
            var resolvedPaths = new List<string>();

            try
            {
                var stringBuilder = new StringBuilder();

                foreach (var packagePath in paths)
                {
                    stringBuilder.Append(packagePath.Csidls?.Any() == true ? WorkSpaceOneHelper.GetPathVariable(packagePath.Csidls.First()) : string.Empty);
                    resolvedPaths.Add($"{stringBuilder}{packagePath.FilePath}");
                    // Cleared after each entry so a prefix never carries into the next path.
                    stringBuilder.Clear();
                }

                return resolvedPaths;
            }
            catch (Exception)
            {
                // Failures, including a null list, return the paths built so far rather than
                // throwing; no deduplication is done here.
                return resolvedPaths;
            }
        }
    }
}
