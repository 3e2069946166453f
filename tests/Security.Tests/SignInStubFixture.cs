using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServerEngine.Auth.Apple;
using ServerEngine.Auth.Facebook;
using ServerEngine.Auth.Google;

namespace Security.Tests;

/// <summary>
/// The tests that share the endpoint settings and the services' static key lists; they run one
/// at a time.
/// </summary>
[CollectionDefinition("SignIn")]
public class SignInCollection : ICollectionFixture<SignInStubFixture>
{
}

/// <summary>
/// Starts the sign-in stand-in on a free loopback port and points the endpoint settings at it.
/// </summary>
public sealed class SignInStubFixture : IAsyncLifetime
{
    public const string FacebookAppId = "1234";
    public const string FacebookSecret = "s3cret";

    private static readonly HttpClient Http = new();
    private WebApplication _stub;

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        (_stub, Url) = await StartStub();
        AppleAuthService.APPLE_ID_JWKS = $"{Url}/auth/keys";
        GoogleAuthService.GoogleApiTokenInfoUrl = $"{Url}/oauth2/v3/tokeninfo?id_token={{0}}";
        FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION = $"{Url}/.well-known/openid-configuration";
        FacebookAuthService.FACEBOOK_GRAPH_API = Url;
    }

    public Task DisposeAsync() => _stub.DisposeAsync().AsTask();

    public static async Task<(WebApplication, string)> StartStub()
    {
        var stub = Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--FacebookAppId", FacebookAppId, "--FacebookSecret", FacebookSecret });
        await stub.StartAsync();
        return (stub, stub.Urls.Single());
    }

    public static Task<string> SignIn(string url, string provider, string query) => Http.GetStringAsync($"{url}/sign-in/{provider}?{query}");

    public Task<string> SignIn(string provider, string query) => SignIn(Url, provider, query);

    /// <summary>
    /// A service made from a ServiceProvider that has logging, as a program makes it.
    /// </summary>
    public static T Create<T>() => ActivatorUtilities.CreateInstance<T>(new ServiceCollection().AddLogging().BuildServiceProvider());

    /// <summary>
    /// Hosts the service in the Generic Host as one singleton that is also the hosted service,
    /// initialized before the host starts.
    /// </summary>
    public static async Task<IHost> StartHosted<T>(Action<T> initialize) where T : class, IHostedService
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<T>();
        builder.Services.AddHostedService(provider => provider.GetRequiredService<T>());
        var host = builder.Build();
        initialize(host.Services.GetRequiredService<T>());
        await host.StartAsync();
        return host;
    }

    public static async Task<bool> Eventually(Func<bool> check, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            if (check())
            {
                return true;
            }
        }

        return false;
    }
}
