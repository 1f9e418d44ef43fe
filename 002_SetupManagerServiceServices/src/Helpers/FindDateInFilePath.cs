using System;
using System.Text.RegularExpressions;

namespace SetupManagerService.Helpers
{
    public static class FindDateInFilePath
    {
        public const string FileDateFormat = "yyyy-MM-dd_HH-mm-ss";

        /// <summary>
        /// The date and time in a telemetry file's name, such as
        /// "mx5 mx52016_lagunaseca 2024-03-15 19-22-11.ibt", as "2024-03-15_19-22-11". A name without
        /// one gives the current time in that form.
        /// </summary>
        public static string ExtractDateTimeFromPath(string path)
        {
            var match = Regex.Match(path ?? string.Empty, @"(\d{4}-\d{2}-\d{2})[ _](\d{2}-\d{2}-\d{2})");
            return match.Success
                ? match.Groups[1].Value + "_" + match.Groups[2].Value
                : DateTime.Now.ToString(FileDateFormat);
        }
    }
}
