using ServerEngine.Auth.Apple;

namespace Security.Tests;

[Collection("SignIn")]
public class AppleAuthServiceTests
{
    private const string BundleId = "com.example.game";

    private readonly SignInStubFixture _stub;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh service that the
    /// constructor initializes.
    /// </summary>
    private readonly AppleAuthService _service = SignInStubFixture.Create<AppleAuthService>();

    public AppleAuthServiceTests(SignInStubFixture stub)
    {
        _stub = stub;
        _service.Initialize(BundleId);
    }

    [Fact]
    public async Task AppleIdTokenValidates()
    {
        var token = await _stub.SignIn("apple", $"aud={BundleId}&sub=001.apple");

        Assert.Equal("001.apple", _service.AppleIdValidate(token)?.Subject);
    }

    [Fact]
    public async Task WrongAudIssuerLifetimeOrSignatureIsRefused()
    {
        var parts = (await _stub.SignIn("apple", $"aud={BundleId}&sub=001.apple")).Split('.');
        var signature = parts[2].ToCharArray();
        // The character is always changed, to 'B' if it was 'A' and to 'A' otherwise, so the
        // signature no longer matches.
        signature[10] = signature[10] == 'A' ? 'B' : 'A';

        Assert.Null(_service.AppleIdValidate(await _stub.SignIn("apple", "aud=com.example.other&sub=001.apple")));
        // This token is right in every way except its issuer, which is Google's.
        Assert.Null(_service.AppleIdValidate(await _stub.SignIn("google", $"aud={BundleId}&sub=001.apple")));
        Assert.Null(_service.AppleIdValidate(await _stub.SignIn("apple", $"aud={BundleId}&sub=001.apple&minutes=-10")));
        Assert.Null(_service.AppleIdValidate($"{parts[0]}.{parts[1]}.{new string(signature)}"));
    }
}
