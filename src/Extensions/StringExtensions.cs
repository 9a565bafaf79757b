/*
 * String helpers: a substring test with a caller-chosen comparison, null-checked wrappers over
 * String.Format with and without a format provider, and extraction of the text after the last dot.
 */
using System;
namespace GarlaTix.Extensions
{
    public static class StringExtensions
    {
        public static bool ContainsExtra(this string source, string toCheck, StringComparison comp)
        {
            // An empty toCheck is found at index 0, so the result is true for it.
            return source.IndexOf(toCheck, comp) >= 0;
        }
        public static string FormatWith(this string format, params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            return String.Format(format, args);
        }
        public static string FormatWith(this string format, IFormatProvider provider, params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            return String.Format(provider, format, args);
        }
        public static string LastDottedElement(this string source)
        {
            // what is the index of the last '.' 
            int si = source.LastIndexOf('.');

            if (si >= 0) // make sure at least one
            {
                // A trailing dot means nothing follows it, so "a.b." gives an empty string.
                if (si == source.Length - 1)
                {// it's at the end
                    return string.Empty;
                }
                else
                { // it's not at the end
                    // For "Sys.Timers.Timer" the last dot is at index 10, giving "Timer".
                    return source.Substring(si + 1);
                }
            }
            else
            {
                // Without any dot the result is empty, not the whole source.
                return string.Empty;
            }
        }
    }

}
