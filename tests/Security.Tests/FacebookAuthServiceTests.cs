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

        // The keys only arrive through the hosted loop after start, so acceptance is polled for up
        // to ten seconds.
        Assert.True(await Eventually(() => facebook.FacebookIdValidate(token) != null, 10));
        // Audience 9999 is not the configured app id.
        Assert.Null(facebook.FacebookIdValidate(await _stub.SignIn("facebook", "aud=9999&sub=fb-7")));

        // A failed fetch on the loop's next pass keeps the configuration and keys it had.
        var configuration = FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION;
        FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION = $"{_stub.Url}/missing";
        try
        {
            // Eventually gives false only if the token never became invalid during the whole 25
            // seconds, so the assertion shows that the earlier keys stayed in use.
            Assert.False(await Eventually(() => facebook.FacebookIdValidate(token) == null, 25));
        }
        finally
        {
            FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION = configuration;
            await host.StopAsync();
        }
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

        // An expired token makes debug_token answer with is_valid false.
        Assert.Null(facebook.ValidateToken(await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7&minutes=-10")));
        Assert.Null(wrongSecret.ValidateToken(await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7")));
    }

    [Fact]
    public async Task UnreachableProviderGivesNull()
    {
        var token = await _stub.SignIn("facebook", $"aud={FacebookAppId}&sub=fb-7");
        var (configuration, graph) = (FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION, FacebookAuthService.FACEBOOK_GRAPH_API);
        // Port 1 on loopback has no listener. The bad endpoints are set only around construction
        // and are restored at once, yet the test expects this instance to fail afterwards.
        FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION = "http://127.0.0.1:1/.well-known/openid-configuration";
        FacebookAuthService.FACEBOOK_GRAPH_API = "http://127.0.0.1:1";
        FacebookAuthService facebook;
        try
        {
            facebook = Create<FacebookAuthService>();
        }
        finally
        {
            (FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION, FacebookAuthService.FACEBOOK_GRAPH_API) = (configuration, graph);
        }
        facebook.Initialize(FacebookAppId, FacebookSecret);

        Assert.Null(facebook.ValidateToken(token));
        Assert.Null(facebook.FacebookIdValidate(token));
    }
}
