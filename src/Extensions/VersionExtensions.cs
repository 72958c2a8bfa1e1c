/*
 * Formats a Version as exactly four dot-separated numbers, writing 0 for an unset build or
 * revision.
 */
using System;

namespace Melreza.WebStore.Extensibility.MsBuild.Tasks.Extensions
{
    public static class VersionExtensions
    {
        public static string ToAssemblyVersionString(this Version version)
        {
            return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build == -1 ? 0 : version.Build, version.Revision == -1 ? 0 : version.Revision);
        }
    }
}
