/*
 * Folds each character on its own. It lower-cases first, then replaces a non-ASCII character with
 * the first char of its canonical decomposition, unless that char is a combining mark.
 */
using System.Globalization;
using System.Text;

namespace PstSearch.Core
{
    /// <summary>Male litery bez znakow diakrytycznych; jeden znak na wejsciu daje jeden na wyjsciu.</summary>
    public static class TextFold
    {
        public static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                char c = char.ToLowerInvariant(ch);
                // ł has no canonical decomposition, so it is mapped by hand.
                if (c == 'ł') c = 'l';
                else if (c > 127 && !char.IsSurrogate(c))
                {
                    string d = c.ToString().Normalize(NormalizationForm.FormD);
                    // For example, ą decomposes into a plus a combining ogonek, so a is kept.
                    // Surrogate halves are skipped because normalizing one alone would throw.
                    if (d.Length > 0 && CharUnicodeInfo.GetUnicodeCategory(d[0]) != UnicodeCategory.NonSpacingMark) c = d[0];
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
