/*
 * Checks an activation code and returns it in one fixed grouped form.
 */
using System;
using System.Linq;

namespace CaldeDor.Core.V2;

public static class ActivationCode
{
    public const int MaxInputLength = 64;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Normalize(string input) {
        if (input == null || string.IsNullOrWhiteSpace(input) || input.Length > MaxInputLength) throw new ArgumentException("INVALID_ACTIVATION_CODE");
        string Compact=input.Replace("-","").Replace(" ","").ToUpperInvariant();
        // Needs 35 characters once hyphens and spaces are removed: YZ2 plus 32 alphabet symbols
        // (no I, L, O or U). These are later split into eight groups of four.
        if(Compact.Length!=35||!Compact.StartsWith("YZ2",StringComparison.Ordinal)||Compact.Substring(3).Any(c=>!Alphabet.Contains(c)))throw new ArgumentException("INVALID_ACTIVATION_CODE");
        return "YZ2-"+string.Join("-",Enumerable.Range(0,8).Select(i=>Compact.Substring(3+i*4,4)));
    }
}
