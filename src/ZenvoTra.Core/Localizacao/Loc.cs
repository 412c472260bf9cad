using System.Globalization;
using System.Text.Json;

namespace FmKits.Localizacao;

/// <summary>
/// The interface's texts, read from the English strings file embedded in this library.
/// A key it does not hold comes back as the key itself.
/// </summary>
public static class Loc
{
    private static readonly Dictionary<string, string> Strings = Read();

    public static CultureInfo Cultura { get; } = CultureInfo.GetCultureInfo("en");

    private static Dictionary<string, string> Read()
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("strings.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    public static string T(string key, params object?[] args)
    {
        string text = Strings.GetValueOrDefault(key, key);
        return args.Length == 0 ? text : string.Format(Cultura, text, args);
    }

    /// <summary>The singular text (key ".one") for one, the plural for any other count; the count is {0}.</summary>
    public static string TN(string key, int n, params object?[] args)
        => T(n == 1 && Strings.ContainsKey(key + ".one") ? key + ".one" : key, [n, .. args]);
}
