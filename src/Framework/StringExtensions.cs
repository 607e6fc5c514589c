/*
 * Small string helpers: taking the tail of a string, masking the signature in a shared-access URI,
 * and replacing the first or last ordinal match of a substring.
 */
using System;
using System.Linq;

namespace garretec.cloud.io.Framework
{
    internal static class StringExtensions
    {
        public static string TakeLast(this string value, int count)
        {
            if (value == null)
                return null;
            if (value == "")
                return "";
            var charsToTake = Math.Min(count, value.Length);
            // Reversing twice keeps the last charsToTake characters, so "abcdef" with count 3
            // gives "def", and a count above the length returns the whole string.
            return new string(value.Reverse().Take(charsToTake).Reverse().ToArray());
        }

        public static string MaskSasUri(this string sasUri)
        {
            var start = sasUri.IndexOf("sig=", StringComparison.Ordinal);
            var first = sasUri.Substring(0, start);
            // Everything before "sig=" is kept and the signature is masked, but the last 8
            // characters of the "sig=..." tail are appended, so "x&sig=ABCDEFGHIJ" becomes
            // "x&sig=xxxxxCDEFGHIJ".
            var last = TakeLast(sasUri.Substring(start), 8);
            return first + "sig=xxxxx" + last;
        }

        public static string ReplaceFirstOccurrence(this string value, string find, string replace)
        {
            var pos = value.IndexOf(find, StringComparison.Ordinal);
            // Removing and then inserting at the same index swaps one match only, so "a/b/c" with
            // "/" replaced by "-" gives "a-b/c".
            return value.Remove(pos, find.Length).Insert(pos, replace);
        }

        public static string ReplaceLastOccurrence(this string value, string find, string replace)
        {
            var pos = value.LastIndexOf(find, StringComparison.Ordinal);
            return value.Remove(pos, find.Length).Insert(pos, replace);
        }
    }
}
