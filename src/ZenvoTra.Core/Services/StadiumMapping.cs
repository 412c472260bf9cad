namespace ZenvoTra.Services;

/// <summary>One installed stadium plus the club ids it is assigned to.</summary>
public sealed record MappedStadium(InstalledStadium Stadium, IReadOnlyList<int> Clubs);
