namespace ObnoBex.Core;

/// <summary>
/// Carries a user-facing message; inner is optional.
/// </summary>
public sealed class DiscordAppUnavailableException : Exception
{
    public DiscordAppUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
