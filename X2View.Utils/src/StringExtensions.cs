/*
 * Extension helpers that join two strings with a separator and count how often a substring occurs,
 * treating null or empty input as absent.
 */
namespace X2View.Utils {
    using System;

    public static class StringExtensions {
        public static string ConcatStringsWithSeparator(this string thisString, string addString, string separator) {
            if (string.IsNullOrEmpty(thisString)) {
                return addString;
            }
            if (string.IsNullOrEmpty(addString)) {
                return thisString;
            }
            // The separator appears only when both parts are non-empty; a null separator joins
            // them directly.
            return string.Format("{0}{1}{2}", thisString, separator ?? String.Empty, addString);
        }
        public static int NrOfOccurencesOf(this string thisString, string searchString) {
            if (string.IsNullOrEmpty(thisString)) {
                return 0;
            }
            if (string.IsNullOrEmpty(searchString)) {
                return 0;
            }
            if (thisString.Length < searchString.Length){
                return 0;
            }
            // Each ordinal, non-overlapping match removed shortens the string by one search
            // length, e.g. "abcabc" minus "bc" leaves "aa", so (6-2)/2 = 2.
            return (thisString.Length - thisString.Replace(searchString, "").Length) / searchString.Length;
        }
    }
}
