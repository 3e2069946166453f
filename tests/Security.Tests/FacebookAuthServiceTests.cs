using Microsoft.Extensions.DependencyInjection;
using ServerEngine.Auth.Facebook;
using static Security.Tests.SignInStubFixture;

namespace Security.Tests;

[Collection("SignIn")]
public class FacebookAuthServiceTests
{
    private readonly SignInStubFixture _stub;

    public FacebookAuthServiceTests(SignInStubFixture stub)
    {
        _stub = stub;
    }

    [Fact]
    public async Task HostedServiceFetchesTheKeysAndChecksIdTokens()
    {
        using var host = await StartHosted<FacebookAuthService>(service => service.Initialize(FacebookAppId, FacebookSecret));
        var facebook = host.Services.GetRequiredService<FacebookAuthService>();
        var token = await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7");

        Assert.True(await Eventually(() => facebook.FacebookIdValidate(token) != null, 10));
        Assert.Null(facebook.FacebookIdValidate(await _stub.SignIn("facebook", "aud=9999&sub=fb-7")));
        await host.StopAsync();
    }

    [Fact]
    public async Task AccessTokenGivesItsUser()
    {
        var facebook = Create<FacebookAuthService>();
        facebook.Initialize(FacebookAppId, FacebookSecret);

        Assert.Equal("fb-7", facebook.ValidateToken(await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7")));
    }

    [Fact]
    public async Task ExpiredAccessTokenOrWrongSecretGivesNull()
    {
        var facebook = Create<FacebookAuthService>();
        facebook.Initialize(FacebookAppId, FacebookSecret);
        var wrongSecret = Create<FacebookAuthService>();
        wrongSecret.Initialize(FacebookAppId, "wrong");

        Assert.Null(facebook.ValidateToken(await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7&minutes=-10")));
        Assert.Null(wrongSecret.ValidateToken(await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7")));
    }
}
