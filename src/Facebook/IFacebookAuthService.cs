namespace ServerEngine.Auth.Facebook;

/// <summary>
/// Service for handling Facebook authentication and token verification.
/// </summary>
public interface IFacebookAuthService
{
    /// <summary>
    /// Initializes the Facebook authentication service with the provided credentials.
    /// </summary>
    /// <param name="appId">The Facebook application ID.</param>
    /// <param name="secretCode">The Facebook application secret code.</param>
    void Initialize(string appId, string secretCode);

    /// <summary>
    /// Validates a Facebook access token and retrieves user information.
    /// </summary>
    /// <param name="token">The Facebook access token to validate.</param>
    /// <returns>A token payload containing user information extracted from the validated token.</returns>
    string ValidateToken(string token);
}
