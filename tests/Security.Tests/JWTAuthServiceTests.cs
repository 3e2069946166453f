/*
 * Exercises JWTAuthService with a new random secret for each service: tokens it issues validate
 * and give back their uid through all three readers. A token made for another audience or issuer,
 * or made with another secret, is refused with null. An empty or null token throws instead.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using ServerEngine.Auth;

namespace Security.Tests;

public class JWTAuthServiceTests
{
    private const string Audience = "game.service.example";
    private const string Issuer = "service.example";

    private static readonly Claim[] UidClaims = { new Claim("uid", "player-7") };

    internal static JWTAuthService CreateService(string secret)
    {
        // A minimal container with logging only, as the service's logger dependency needs.
        var provider = new ServiceCollection().AddLogging().AddSingleton<IAuthService, JWTAuthService>().BuildServiceProvider();
        var service = (JWTAuthService)provider.GetRequiredService<IAuthService>();
        // Tokens are issued with a 60-minute expiry.
        service.Initialize(secret, 60);
        return service;
    }

    /// <summary>
    /// 32 random bytes, which is 44 characters of Base64.
    /// </summary>
    internal static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void IssuedLoginTokenValidatesAndGivesItsUid()
    {
        var service = CreateService(NewSecret());

        var token = service.GenerateTokenString(UidClaims, Audience, Issuer);

        Assert.Equal("player-7", service.Validate(token).Claims.Single(c => c.Type == "uid").Value);
        Assert.Equal("player-7", service.GetTokenClaims(token).Single(c => c.Type == "uid").Value);
        Assert.Equal("player-7", service.GetClaimPrincipal(token).FindFirst("uid").Value);

        // GenerateToken returns a token object, and serializing it must give a string that
        // validates just like GenerateTokenString's output.
        var generated = new JwtSecurityTokenHandler().WriteToken(service.GenerateToken(UidClaims, Audience, Issuer));
        Assert.NotNull(service.Validate(generated));
    }

    [Theory]
    [InlineData("other.service.example", Issuer, false)]
    [InlineData(Audience, "other.example", false)]
    [InlineData(Audience, Issuer, true)]
    public void TokenOfAnotherAudienceIssuerOrSecretIsRefused(string audience, string issuer, bool otherSecret)
    {
        var service = CreateService(NewSecret());
        // Only the third row signs with a different secret; the first two change just the audience
        // or the issuer.
        var maker = otherSecret ? CreateService(NewSecret()) : service;

        var token = maker.GenerateTokenString(UidClaims, audience, issuer);

        Assert.Null(service.Validate(token));
        Assert.Null(service.GetTokenClaims(token));
        Assert.Null(service.GetClaimPrincipal(token));
    }

    [Fact]
    public void EmptyTokenThrows()
    {
        var service = CreateService(NewSecret());

        // Empty and null input throw ArgumentException rather than giving null.
        Assert.Throws<ArgumentException>(() => service.Validate(""));
        Assert.Throws<ArgumentException>(() => service.GetTokenClaims(null));
        Assert.Throws<ArgumentException>(() => service.GetClaimPrincipal(""));
    }
}
