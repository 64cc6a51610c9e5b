/*
 * Holds a fixed in-memory list of three standalone products and looks them up by slug or SKU; each
 * record derives its store path from its slug.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaldeDor.Core.V2;

public sealed record StandaloneProduct(string Slug, string Sku, string Title, string SourceFolder, string FileStem, string EnglishName)
{
    /// <summary>
    /// For example, slug "number-builder" gives "/special-products/number-builder".
    /// </summary>
    public string StorePath=>"/special-products/"+Slug;
}
public static class StandaloneCatalog
{
    public static IReadOnlyList<StandaloneProduct> All { get; } = [
      new StandaloneProduct("combination-land","CALDEDOR-S-COMBINATION-LAND","سرزمین ترکیب\u200Cها","سرزمین ترکیب ها","CaldeDor-CombinationLand","CaldeDor Combination Land"),
      new StandaloneProduct("number-builder","CALDEDOR-S-NUMBER-BUILDER","عددساز کوچولو","عددساز کوچولو","CaldeDor-NumberBuilder","CaldeDor Number Builder"),
      new StandaloneProduct("bundle-builder","CALDEDOR-S-BUNDLE-BUILDER","دسته\u200Cساز کوچک","دسته ساز کوچک","CaldeDor-BundleBuilder","CaldeDor Bundle Builder")
    ];
    /// <summary>
    /// Both lookups use exact, case-sensitive string equality and return null when no product
    /// matches.
    /// </summary>
    public static StandaloneProduct? BySlug(string slug)=>All.FirstOrDefault(p=>p.Slug==slug);
    public static StandaloneProduct? BySku(string sku)=>All.FirstOrDefault(p=>p.Sku==sku);
}
