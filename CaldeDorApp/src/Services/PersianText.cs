using System.Linq;

namespace CaldeDor.App.Services;

public static class PersianText
{
    /// <summary>
    /// ASCII digits become Persian digits; every other character is kept.
    /// </summary>
    public static string Digits(string text)
        => new(text.Select(c => c is >= '0' and <= '9' ? "۰۱۲۳۴۵۶۷۸۹"[c - '0'] : c).ToArray());
}
