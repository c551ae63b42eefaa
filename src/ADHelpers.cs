/*
 * Reads single values from directory search results: the first value of a named property as a
 * string (empty when absent), and a Windows file-time string as a local DateTime.
 */
using System;
using System.DirectoryServices;

namespace Catalyst.SharePoint.Authentication
{
    public static class ADHelpers
    {
        public static string GetPropertyFromResult(SearchResult sr, string propertyName)
        {
            ResultPropertyValueCollection values = sr.Properties[propertyName];
            return values != null && values.Count > 0 ? values[0].ToString() : string.Empty;
        }

        public static DateTime GetDateTimeFromWindowsFileDate(string fileDate)
        {
            return DateTime.FromFileTime(Convert.ToInt64(fileDate));
        }
    }
}
