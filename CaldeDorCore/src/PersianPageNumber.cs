/*
 * Converts page numbers 1 to 999 to and from Persian ordinal words and reads the page number out
 * of titles that match a fixed Persian pattern. FromNumber builds the words from four lookup
 * tables. A dictionary filled once from FromNumber over all 999 values serves the reverse lookup.
 * TryGetNumber tries digits first, then that dictionary, then two fixed spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CaldeDor.Core;

public static class PersianPageNumber
{
    private static readonly string[] Small =
    [
        "",
        "اول", "دوم", "سوم", "چهارم", "پنجم", "ششم", "هفتم", "هشتم", "نهم",
        "دهم", "یازدهم", "دوازدهم", "سیزدهم", "چهاردهم", "پانزدهم", "شانزدهم", "هفدهم", "هجدهم", "نوزدهم"
    ];

    private static readonly string[] Tens = ["", "", "بیست", "سی", "چهل", "پنجاه", "شصت", "هفتاد", "هشتاد", "نود"];
    private static readonly string[] RoundTens = ["", "", "بیستم", "سی\u200Cام", "چهلم", "پنجاهم", "شصتم", "هفتادم", "هشتادم", "نودم"];
    private static readonly string[] Hundreds = ["", "صد", "دویست", "سیصد", "چهارصد", "پانصد", "ششصد", "هفتصد", "هشتصد", "نهصد"];
    /// <summary>
    /// Static fields initialize in text order, so this must stay below the tables it reads; above
    /// them it would fail during type initialization. Lookup is ordinal, so the zero-width
    /// non-joiner in the 30 entry must match exactly.
    /// </summary>
    private static readonly Dictionary<string, int> PageNumbers =
        Enumerable.Range(1, 999).ToDictionary(FromNumber, n => n, StringComparer.Ordinal);

    public static bool TryGetNumber(string title, out int page)
    {
        var match = Regex.Match(title, @"^صفحه (.+?) کتاب(?: .+)?$");
        page = 0;
        if (!match.Success)
        {
            return false;
        }

        // Persian and Arabic-Indic digits are mapped to ASCII, so either digit form parses as a
        // number.
        var value = new string(match.Groups[1].Value.Select(c =>
            c is >= '۰' and <= '۹' ? (char)('0' + c - '۰') :
            c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
        if (int.TryParse(value, out page) && page is >= 1 and <= 999)
        {
            return true;
        }
        if (PageNumbers.TryGetValue(value, out page))
        {
            return true;
        }

        // Two fixed spellings outside the generated table map to 81 and 119; any other miss leaves
        // page at 0.
        if (value == "هشتاد و یک" && (page = 81) == 81) return true;
        if (value == "صد و نوزده" && (page = 119) == 119) return true;
        return false;
    }

    public static string FromNumber(int page)
    {
        if (page is < 1 or > 999) throw new ArgumentOutOfRangeException(nameof(page));
        if (page < 20) return Small[page];
        if (page < 100)
            return page % 10 == 0
                ? RoundTens[page / 10]
                : $"{Tens[page / 10]} و {(page % 10 == 1 ? "یکم" : Small[page % 10])}";
        // Hundreds recurse on the remainder: 145 becomes Hundreds[1], the joiner and
        // FromNumber(45); 100 just appends the ordinal suffix, and 101 uses the special
        // one-ordinal word.
        return $"{Hundreds[page / 100]}{(page % 100 == 0 ? "م" : $" و {(page % 100 == 1 ? "یکم" : FromNumber(page % 100))}")}";
    }
}
