namespace ServerEngine.Auth.Google;

public sealed class GoogleApiTokenInfo
{
    // The Issuer Identifier for the Issuer of the response. Always https://accounts.google.com or accounts.google.com for Google ID tokens.
    public string iss { get; set; }
    
    // Access token hash.
    // Provides validation that the access token is tied to the identity token.
    public string at_hash { get; set; }
    
    // The client_id of the authorized presenter. This claim is only needed when the party requesting the ID token is not the same as the audience of the ID token.
    public string azp { get; set; }
    
    // The audience that this ID token is intended for. It must be one of the OAuth 2.0 client IDs of your application.
    public string aud { get; set; }
    
    // An identifier for the user, unique among all Google accounts and never reused.
    public string sub { get; set; }
    
    // The user's email address. This may not be unique and is not suitable for use as a primary key.
    public string email { get; set; }
    
    // true, if Google has verified the email address.
    public string email_verified { get; set; }
    
    // The hosted domain of the user. Provided only if the user belongs to a hosted domain.
    public string hd { get; set; }
    
    /// <summary>
    /// Unlabeled fields below are read straight from the token info reply.
    /// </summary>
    public string nounce { get; set; }
    
    // The user's full name, in a displayable form.
    public string name { get; set; }
    
    // The URL of the user's profile picture.
    public string picture { get; set; }
    
    // The user's first name(s), in a displayable form.
    public string given_name { get; set; }
    
    // The user's last name(s), in a displayable form.
    public string family_name { get; set; }
    
    // The time the ID token was issued, represented in Unix time (integer seconds).
    public string iat { get; set; }
    
    // The time the ID token expires, represented in Unix time (integer seconds).
    public string exp { get; set; }
    
    public string alg { get; set; }
    public string kid { get; set; }
    public string typ { get; set; }
}
