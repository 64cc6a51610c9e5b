/*
 * Derives a per-product key for standalone products by hashing a fixed label plus the SKU under a
 * 32-byte master key.
 */
using System;
using System.Text;
using CaldeDor.Core.Legacy;

namespace CaldeDor.Core.V2;

/// <summary>Derives per-product game keys from the master key.</summary>
public static class ProductGameKey
{
    public static byte[] Derive(byte[] masterKey, Product product)
    {
        // Grade products are rejected along with any key that is not exactly 32 bytes.
        if (masterKey.Length != 32 || !product.IsStandalone)
            throw new ArgumentException("A standalone product and a 256-bit master key are required.");
        return LegacyHmacSha256.HashData(masterKey, Encoding.UTF8.GetBytes("CaldeDor-Standalone-Game-Key-V1\n" + product.Sku));
    }
}
