/*
 * Shows that JWTDecoder reads a token's payload, sub and issuer without checking the signature or
 * the audience, and returns null for a string that is not a JWT.
 */
using System.Security.Claims;
using Microsoft.Extensions.Logging.Abstractions;
using ServerEngine.Auth;

namespace Security.Tests;

public class JWTDecoderTests
{
    private readonly JWTDecoder _decoder = new(NullLogger<JWTDecoder>.Instance);

    [Fact]
    public void PayloadAndSubComeBackUnchecked()
    {
        // Signed with a secret the decoder never sees, for an audience nothing accepts.
        var token = JWTAuthServiceTests.CreateService(JWTAuthServiceTests.NewSecret())
            .GenerateTokenString(new[] { new Claim("sub", "1234567890") }, "anyone", "anywhere");

        // Aud is a collection, and this token holds exactly one audience.
        Assert.Equal("anyone", _decoder.GetPayload(token).Aud.Single());
        // GetGoogleId returns the sub claim.
        Assert.Equal("1234567890", _decoder.GetGoogleId(token));
        Assert.Equal("anywhere", _decoder.DecodeTokenString(token).Issuer);
    }

    [Fact]
    public void NoJwtGivesNull()
    {
        // "not.a-jwt" has only two segments, and each reader is expected to return null for it
        // rather than throw.
        Assert.Null(_decoder.GetPayload("not.a-jwt"));
        Assert.Null(_decoder.GetGoogleId("not.a-jwt"));
        Assert.Null(_decoder.DecodeTokenString("not.a-jwt"));
    }
}
