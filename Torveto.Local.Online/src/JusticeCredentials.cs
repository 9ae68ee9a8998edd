/*
 * Holds the service's access token, refresh token and lifetime in seconds; only the access token
 * is public, and ToString returns a fixed label so tokens never appear in text.
 */
namespace Torveto.Local.Online;

/// <summary>
/// Токены доступа к сервису. Строковое представление не раскрывает их значения.
/// </summary>
public sealed class JusticeCredentials
{
	/// <summary>
	/// A bare access token has no refresh token and the 240-second lifetime JusticeClient assumes.
	/// </summary>
	public JusticeCredentials(string accessToken, string? refreshToken = null, int expiresInSeconds = 240)
	{
		AccessToken = accessToken;
		RefreshToken = refreshToken;
		ExpiresInSeconds = expiresInSeconds;
	}

	public string AccessToken { get; }
	internal string? RefreshToken { get; }
	internal int ExpiresInSeconds { get; }

	public override string ToString()
		=> "[Justice credentials]";
}
