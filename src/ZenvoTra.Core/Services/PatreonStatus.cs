/*
 * Account name and eligibility flag, as given at sign-in or refresh.
 */
namespace ZenvoTra.Services;

public sealed record PatreonStatus(string Name, bool Eligible);
