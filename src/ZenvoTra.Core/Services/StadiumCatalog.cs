/*
 * Immutable records describing a stadium catalog: stadium entries, an optional plugin package, and
 * a load result that combines them with warnings and a signed flag.
 */
using System.Collections.Generic;

namespace ZenvoTra.Services;

/// <summary>Un estadio del catálogo.</summary>
public sealed record CatalogEntry(
    string Id,
    string Name,
    string Club,
    string City,
    string Country,
    string Version,
    string MinPlugin,
    long Size,
    string Sha256,
    string File,
    IReadOnlyList<string> Photos,
    string Description,
    bool Featured,
    bool Free,
    string Credits = "",
    long Released = 0);

/// <summary>
/// Plugin package with its version, size, SHA-256 hash and file.
/// </summary>
public sealed record PluginEntry(string Version, long Size, string Sha256, string File);

/// <summary>
/// The last three fields default to false, 0 and null, so a result can be built from just entries,
/// warnings and the signed flag.
/// </summary>
public sealed record CatalogResult(
    IReadOnlyList<CatalogEntry> Entries, IReadOnlyList<string> Warnings, bool Signed,
    bool AllFree = false, long Published = 0, PluginEntry? Plugin = null);
