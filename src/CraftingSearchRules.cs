/*
 * Matches a query fuzzily by splitting it into whitespace-separated terms. Each term must occur as
 * an in-order subsequence in at least one line of the document, after tags, accents and case are
 * stripped from both sides. For example, BRZ matches BRONZE.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanbeNor;

internal static class CraftingSearchRules
{
    internal static bool Matches(string document, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        var terms = Normalize(query).Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
        var fields = (document ?? "").Split('\n')
            .Select(field => Normalize(Regex.Replace(field, "<[^>]*>", ""))).ToArray();
        return terms.All(term => fields.Any(field => IsSubsequence(field, term)));
    }

    /// <summary>
    /// FormD splits é into e plus a combining mark, and the mark is dropped, so é matches e and E.
    /// </summary>
    private static string Normalize(string value) => new(value.Normalize(NormalizationForm.FormD)
        .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
        .Select(char.ToUpperInvariant).ToArray());

    private static bool IsSubsequence(string field, string term)
    {
        var index = 0;
        foreach (var character in term)
        {
            var match = field.IndexOf(character, index);
            if (match < 0) return false;
            index = match + 1;
        }
        return true;
    }
}
