using System.Globalization;

namespace ZenvoTra.Models;

/// <summary>Name and flag of an ISO 3166 two-letter country code; an unknown code gives itself and no flag.</summary>
public static class CountryInfo
{
    private static RegionInfo? Region(string code)
    {
        if (code.Length != 2 || !code.All(char.IsAsciiLetter)) return null;
        try { return new RegionInfo(code.ToUpperInvariant()); }
        catch (ArgumentException) { return null; }
    }

    public static string Name(string code) => Region(code)?.EnglishName ?? code;

    /// <summary>The flag emoji, made of the two regional indicator letters.</summary>
    public static string? Flag(string code) => Region(code) is { } r
        ? string.Concat(r.TwoLetterISORegionName.Select(c => char.ConvertFromUtf32(0x1F1E6 + c - 'A')))
        : null;
}
