using System;
using System.Text.RegularExpressions;

namespace CaldeDor.Core.V2;

/// <summary>None is a standalone product; the others are the six grades.</summary>
public enum PlanGrade
{
    None,
    Grade1,
    Grade2,
    Grade3,
    Grade4,
    Grade5,
    Grade6
}

/// <summary>A single grade or a standalone product, with its SKU.</summary>
public sealed record Product
{
    /// <summary>
    /// Anchored with \A and \z so no leading or trailing text is accepted; grades outside 1 to 6
    /// and lowercase SKUs are rejected.
    /// </summary>
    private static readonly Regex SkuPattern = new(
        @"\ACALDEDOR-(?:G[1-6]|S-[A-Z0-9]+(?:-[A-Z0-9]+)*)\z",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public int Grade { get; }
    public string Sku { get; }
    public bool IsStandalone => Grade == 0;

    public static bool IsValidSku(string? sku) =>
        sku is { Length: > 0 and <= 80 } && SkuPattern.IsMatch(sku);

    public Product(int grade)
    {
        if (grade is < 1 or > 6) throw new ArgumentOutOfRangeException(nameof(grade));
        Grade = grade;
        Sku = $"CALDEDOR-G{grade}";
    }

    public Product(string sku)
    {
        if (!IsValidSku(sku))
            throw new ArgumentException("Invalid product SKU.", nameof(sku));
        Sku = sku;
        // The pattern guarantees a grade SKU ends in a digit 1 to 6, so "CALDEDOR-G4" yields 4;
        // standalone SKUs map to grade 0.
        Grade = sku.StartsWith("CALDEDOR-S-", StringComparison.Ordinal) ? 0 : sku[sku.Length - 1] - '0';
    }
}
