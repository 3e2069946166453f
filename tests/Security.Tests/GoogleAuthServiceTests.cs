using ServerEngine.Auth.Google;

namespace Security.Tests;

[Collection("SignIn")]
public class GoogleAuthServiceTests
{
    private readonly SignInStubFixture _stub;
    private readonly GoogleAuthService _service = SignInStubFixture.Create<GoogleAuthService>();

    public GoogleAuthServiceTests(SignInStubFixture stub)
    {
        _stub = stub;
        _service.Initialize(new List<string> { "client-1" });
    }

    [Fact]
    public async Task SignInGivesTheAccountOfTheToken()
    {
        var token = await _stub.SignIn("google", "aud=client-1&sub=g-42&email=ann%40example.com&name=Ann%20Lee&given_name=Ann&family_name=Lee");

        var account = await _service.GetUserDetailsAsync(token);

        // Comparing one tuple checks all five fields in a single assertion.
        Assert.Equal(("g-42", "ann@example.com", "Ann", "Lee", "Ann Lee"),
            (account.GoogleUserId, account.Email, account.FirstName, account.LastName, account.Name));
    }

    [Fact]
    public async Task UnlistedAudOrExpiredTokenIsRefused()
    {
        Assert.Null(await _service.GetUserDetailsAsync(await _stub.SignIn("google", "aud=client-9&sub=g-42")));
        Assert.Null(await _service.GetUserDetailsAsync(await _stub.SignIn("google", "aud=client-1&sub=g-42&minutes=-10")));
        // IsValidAud checks against the list that was passed to Initialize.
        Assert.True(_service.IsValidAud("client-1"));
        Assert.False(_service.IsValidAud("client-9"));
    }
}
