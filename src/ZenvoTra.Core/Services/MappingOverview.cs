namespace ZenvoTra.Services;

/// <summary>
/// Stadium-to-team mapping overview. `Default` is the default stadium; `Stadiums` lists each installed stadium with the clubs it is assigned to.
/// </summary>
public sealed record MappingOverview(string? Default, IReadOnlyList<MappedStadium> Stadiums);
