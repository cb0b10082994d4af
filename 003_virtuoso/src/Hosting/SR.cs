using System.Globalization;

namespace Virtuoso.Hosting
{
    /// <summary>
    /// Messages of the library, not yet translated.
    /// </summary>
    internal static class SR
    {
        public static string Untranslated(string format, params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }

            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}
