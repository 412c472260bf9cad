namespace ZenvoTra.Models;

/// <summary>A club from the list the game mod writes; Detail is its nation and division.</summary>
public sealed record ClubInfo(int Id, string Name, string Nation, string Division)
{
    public string Detail => string.Join(" · ", new[] { Nation, Division }.Where(s => s.Length > 0));
}
