namespace ObnoBex.Core;

/// <summary>Сесія гравця на сайті після входу через Discord.</summary>
public sealed record RoyalSession(string Token, string? DiscordId, string? Username, DateTimeOffset ExpiresAt)
{
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}

/// <summary>Помилка входу; повідомлення показується гравцю.</summary>
public sealed class AuthException(string message, Exception? inner = null) : Exception(message, inner);
