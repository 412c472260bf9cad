/*
 * Sign-in failure whose Code is, for example, "timeout" or "unavailable".
 */
namespace ZenvoTra.Services;

public sealed class PatreonException : Exception
{
    public PatreonException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
