/*
 * IsEmpty is true for null, empty and whitespace-only strings.
 */
namespace RALVAVEX.Utility
{
    public static class StringExtensions
    {
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
