/*
 * Issues and checks the service's own HMAC-signed JWTs. Initialize supplies a Base64 secret and a
 * lifetime in minutes. Every signing and validation call rebuilds the symmetric key from that
 * secret, so Initialize must run first or Convert.FromBase64String throws on the null secret.
 * Generated tokens carry the caller's audience and issuer, but validation accepts only the fixed
 * lists built in the constructor. The three validation methods share the same parameters and
 * differ in what they return and how loudly they log.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Logging;
using ServerEngine.Common.Util;

namespace ServerEngine.Auth;

public class JWTAuthService : IAuthService
{
    private readonly ILogger<JWTAuthService> _logger;
    
    private string _secretKey { get; set; }
    private int _expireMinutes { get; set; }

    private readonly List<string> _audiences;
    private readonly List<string> _issuers;

    /// <summary>
    /// Selects HMAC-SHA256 signing with the symmetric key.
    /// </summary>
    const string SECURITY_ALGORITHM = "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256";

    public JWTAuthService(IServiceProvider serviceProvider)
    {
        var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
        _logger = loggerFactory.CreateLogger<JWTAuthService>();
        
        // Validation accepts only these values, so a token generated with any other audience or
        // issuer fails every validation method here.
        _audiences = new ()
        {
            "game.service.example"
        };
        
        _issuers = new ()
        {
            "service.example"
        };
    }

    public void Initialize(string secretKey, int expireMinutes)
    {
        _secretKey = secretKey;
        _expireMinutes = expireMinutes;
    }

    /// <summary>
    /// Decodes the secret on every call; a secret that is not valid Base64 throws FormatException.
    /// </summary>
    private SecurityKey GetSymmetricSecurityKey()
    {
        return new SymmetricSecurityKey(Convert.FromBase64String(_secretKey));
    }

    private TokenValidationParameters GetTokenValidationParameters()
    {
        return new TokenValidationParameters
        {
            ValidAudiences = _audiences,
            ValidIssuers = _issuers,
            IssuerSigningKey = GetSymmetricSecurityKey()
        };
    }

    /// <summary>
    /// Throws on a null or empty token. Returns null for any token that fails the signature,
    /// lifetime, audience or issuer checks, and logs only at debug level. The key is built outside
    /// the try, so a missing secret throws to the caller.
    /// </summary>
    public JwtSecurityToken Validate(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Given token is null or empty.");
        }
        
        var tokenValidationParameters = GetTokenValidationParameters();
        var tokenHandler = new JwtSecurityTokenHandler();
        
        try
        {
            _ = tokenHandler.ValidateToken(token, tokenValidationParameters, out var validatedToken);
            return validatedToken as JwtSecurityToken;
        }
        catch (Exception e)
        {
            _logger.LogDebug(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Expiry is the current UTC time plus _expireMinutes; for example, it is 30 minutes after
    /// issue when Initialize received 30.
    /// </summary>
    public JwtSecurityToken GenerateToken(Claim[] claims, string audience, string issuer)
    {
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Audience = audience,
            Issuer = issuer,
            Subject = new ClaimsIdentity(claims),
            Expires = TimeUtil.UtcNow.AddMinutes(_expireMinutes),
            SigningCredentials = new SigningCredentials(GetSymmetricSecurityKey(), SECURITY_ALGORITHM)
        };

        var tokenHandler = new JwtSecurityTokenHandler();
        var token = tokenHandler.CreateToken(tokenDescriptor);

        return token as JwtSecurityToken;
    }

    /// <summary>
    /// Builds the same descriptor as GenerateToken but returns the compact serialized form, ready
    /// to hand to a client.
    /// </summary>
    public string GenerateTokenString(Claim[] claims, string audience, string issuer)
    {
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Audience = audience,
            Issuer = issuer,
            Subject = new ClaimsIdentity(claims),
            Expires = TimeUtil.UtcNow.AddMinutes(_expireMinutes),
            SigningCredentials = new SigningCredentials(GetSymmetricSecurityKey(), SECURITY_ALGORITHM)
        };

        var handler = new JwtSecurityTokenHandler();
        var token = handler.CreateToken(tokenDescriptor);
        return handler.WriteToken(token);
    }

    /// <summary>
    /// Same checks as Validate, but returns the validated principal's claims and logs failures as
    /// errors; null means the token was rejected.
    /// </summary>
    public IEnumerable<Claim> GetTokenClaims(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Given token is null or empty.");
        }
        
        var tokenValidationParameters = GetTokenValidationParameters();
        var tokenHandler = new JwtSecurityTokenHandler();
        
        try
        {
            var principal = tokenHandler.ValidateToken(token, tokenValidationParameters, out _);
            return principal.Claims;
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the whole principal instead of its claims, and is otherwise the same as
    /// GetTokenClaims.
    /// </summary>
    public ClaimsPrincipal GetClaimPrincipal(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Given token is null or empty.");
        }
        
        var tokenValidationParameters = GetTokenValidationParameters();
        var tokenHandler = new JwtSecurityTokenHandler();
        
        try
        {
            return tokenHandler.ValidateToken(token, tokenValidationParameters, out _);
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);
            return null;
        }
    }
}
