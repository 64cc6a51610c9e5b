using System;
using System.IO;
using System.Text.Json;
using CaldeDor.Core.V2;

namespace CaldeDor.App.Services;

/// <summary>
/// Where each product is sold. A standalone product's page is its catalogue StorePath under the
/// store's base address; grades have no page of their own, and LockPage shows its purchase guide.
/// </summary>
public sealed class StoreDestinations
{
    private readonly Uri _storeBase;

    public StoreDestinations(Uri storeBase) => _storeBase = storeBase;

    public static StoreDestinations LoadEmbedded()
    {
        using var stream = typeof(StoreDestinations).Assembly.GetManifestResourceStream("StoreDestinations.json")
            ?? throw new InvalidDataException("Missing store destinations.");
        using var document = JsonDocument.Parse(stream);
        return new StoreDestinations(new Uri(document.RootElement.GetProperty("store_base").GetString()!, UriKind.Absolute));
    }

    public Uri? ForProduct(string sku)
        => StandaloneCatalog.BySku(sku) is { } product ? new Uri(_storeBase, product.StorePath) : null;
}
