using System.IO;
using System.Linq;

namespace SetupManagerService.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// The newest file in the folder that matches the pattern; empty when there is none or no folder.
        /// </summary>
        public static string GetLatestFile(string folder, string pattern)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return string.Empty;

            return new DirectoryInfo(folder).GetFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
