/*
 * Turns sender addresses and subjects into lowercase comparison keys so that differently formatted
 * values can be matched.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EmailJanitor.Abstractions;

public static class OrganizationIdentity
{
    public static string NormalizeAddress(string? address)
    {
        var normalized = (address ?? string.Empty).Trim().ToLowerInvariant();
        var start = normalized.LastIndexOf('<');
        var end = normalized.LastIndexOf('>');
        if (start >= 0 && end > start)
        {
            normalized = normalized[(start + 1)..end].Trim();
        }

        // Only a leading "prvs=…=" prefix is removed, up to its second equals sign.
        return Regex.Replace(normalized, "^prvs=[^=]*=", string.Empty);
    }

    public static string NormalizeSubject(string? subject)
    {
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops, so "Café" becomes "cafe".
        var folded = (subject ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var character in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark
                || character is '\'' or '‘' or '’')
            {
                continue;
            }

            // Apostrophes are removed entirely, so "Don't" becomes "dont". Other punctuation
            // becomes a space, and the space runs are collapsed afterward.
            builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
        }

        return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
    }
}
