// Stand-in for the platform's library Melreza.WebStore.Common, which no registry serves.
using System.Diagnostics;

namespace Melreza.WebStore.Common
{
    public static class AssemblyExtension
    {
        /// <summary>
        /// Returns the file version of the assembly at the given path.
        /// </summary>
        public static string GetFileVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
    }
}
