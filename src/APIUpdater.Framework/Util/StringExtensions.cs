/*
 * Strips one pair of enclosing double quotes; a lone '"' is left as it is.
 */
namespace APIUpdater.Framework.Util
{
    public static class StringExtensions
    {
        public static string Unquote(this string text)
        {
            return text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;
        }
    }
}
