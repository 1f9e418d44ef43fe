using System.Globalization;

namespace SetupManagerService.Helpers
{
    /// <summary>
    /// Conversions for the setups storage import request; none of them throws.
    /// </summary>
    public static class SetupImportConverters
    {
        public static long SafeToLong(string value) => long.TryParse(value, out var result) ? result : 0;

        public static int SafeToInt(string value) => int.TryParse(value, out var result) ? result : 0;

        /// <summary>
        /// The file name's date token as "yyyy-MM-ddTHH:mm:ss" for the storage API; a token in
        /// another form is passed on unchanged.
        /// </summary>
        public static string NormalizeDateToken(string dateToken)
        {
            return DateTime.TryParseExact(dateToken, FindDateInFilePath.FileDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime)
                ? dateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                : dateToken;
        }
    }
}
