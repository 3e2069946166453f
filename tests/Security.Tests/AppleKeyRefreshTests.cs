using Microsoft.Extensions.DependencyInjection;
using ServerEngine.Auth.Apple;
using static Security.Tests.SignInStubFixture;

namespace Security.Tests;

[Collection("SignIn")]
public class AppleKeyRefreshTests
{
    private const string Query = "aud=com.example.game&sub=001.apple";

    private readonly SignInStubFixture _stub;

    public AppleKeyRefreshTests(SignInStubFixture stub)
    {
        _stub = stub;
    }

    [Fact]
    public async Task RunningLoopFetchesTheNewKeySet()
    {
        using var host = await StartHosted<AppleAuthService>(service => service.Initialize("com.example.game"));
        var apple = host.Services.GetRequiredService<AppleAuthService>();
        Assert.NotNull(apple.AppleIdValidate(await _stub.SignIn("apple", Query)));

        var (second, secondUrl) = await StartStub();
        await using var _ = second;
        var token = await SignIn(secondUrl, "apple", Query);
        var keys = AppleAuthService.APPLE_ID_JWKS;
        AppleAuthService.APPLE_ID_JWKS = $"{secondUrl}/auth/keys";
        try
        {
            // Right after the switch the token must still be refused; only a later pass of the
            // running service may accept it.
            Assert.Null(apple.AppleIdValidate(token));
            Assert.True(await Eventually(() => apple.AppleIdValidate(token) != null, 25));
        }
        finally
        {
            AppleAuthService.APPLE_ID_JWKS = keys;
            await host.StopAsync();
        }
    }
}
