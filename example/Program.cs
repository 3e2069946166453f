// Hosts the sign-in services in the .NET Generic Host as a game server does, then checks tokens
// read from standard input, one "<command> <argument>" a line. Logs go to standard error.
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServerEngine.Auth;
using ServerEngine.Auth.Apple;
using ServerEngine.Auth.Facebook;
using ServerEngine.Auth.Google;

// Settings come from the host's usual sources (appsettings files, environment variables and
// command-line arguments), so a run can pass values such as --SignInUrl or --JwtSecret on the
// command line.
var builder = Host.CreateApplicationBuilder(args);
// A threshold of Trace sends every log level to standard error, so standard output carries only
// the answers to commands.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
var settings = builder.Configuration;

var signInUrl = settings["SignInUrl"];
if (!string.IsNullOrEmpty(signInUrl))
{
    AppleAuthService.APPLE_ID_JWKS = $"{signInUrl}/auth/keys";
    GoogleAuthService.GoogleApiTokenInfoUrl = $"{signInUrl}/oauth2/v3/tokeninfo?id_token={{0}}";
    FacebookAuthService.FACEBOOK_OPENID_CONFIGURATION = $"{signInUrl}/.well-known/openid-configuration";
    FacebookAuthService.FACEBOOK_GRAPH_API = signInUrl;
}

// One instance of each background service, so that its loop runs on the initialized instance.
builder.Services.AddSingleton<IAuthService, JWTAuthService>();
// Google is registered only as a singleton; it has no hosted loop.
builder.Services.AddSingleton<IGoogleAuthService, GoogleAuthService>();
builder.Services.AddSingleton<AppleAuthService>();
// The factory hands back the registered singleton, so the host starts the same instance that is
// initialized below rather than creating a second one.
builder.Services.AddHostedService(provider => provider.GetRequiredService<AppleAuthService>());
builder.Services.AddSingleton<FacebookAuthService>();
// The interface maps to the concrete singleton too, so all three registrations for Facebook share
// one instance.
builder.Services.AddSingleton<IFacebookAuthService>(provider => provider.GetRequiredService<FacebookAuthService>());
builder.Services.AddHostedService(provider => provider.GetRequiredService<FacebookAuthService>());
using var host = builder.Build();

// The cast to the concrete type throws InvalidCastException if some other IAuthService
// implementation is registered.
var auth = (JWTAuthService)host.Services.GetRequiredService<IAuthService>();
// GetValue<int> gives 0 when JwtExpireMinutes is missing.
auth.Initialize(settings["JwtSecret"], settings.GetValue<int>("JwtExpireMinutes"));
var google = host.Services.GetRequiredService<IGoogleAuthService>();
// A missing setting gives an empty list, and "a,,b" gives [a, b]; entries are not trimmed, so "a,
// b" keeps " b".
google.Initialize((settings["GoogleClientIds"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
var apple = host.Services.GetRequiredService<AppleAuthService>();
apple.Initialize(settings["AppleBundleId"]);
var facebook = host.Services.GetRequiredService<FacebookAuthService>();
facebook.Initialize(settings["FacebookAppId"], settings["FacebookSecret"]);
// The decoder is built by hand with a logger from the container; it is not registered.
var decoder = new JWTDecoder(host.Services.GetRequiredService<ILogger<JWTDecoder>>());
// Every service is initialized before StartAsync, so each hosted loop begins on a configured
// instance.
await host.StartAsync();

string line;
// ReadLine returns null at the end of input, which ends the loop and leads to the host's stop.
while ((line = Console.ReadLine()) != null)
{
    // The line is split into at most two trimmed parts: "login player 7" gives "login" and "player
    // 7". An empty line gives a single empty word, which falls to the help text.
    var words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    // A command given with no argument gets an empty string.
    var argument = words.Length > 1 ? words[1] : "";
    try
    {
        // Only the matching arm runs. "check" reads the uid claim only after Validate has accepted
        // the token, and any arm that finds nothing prints "invalid".
        Console.WriteLine(words[0] switch
        {
            "login" => auth.GenerateTokenString(new[] { new Claim("uid", argument) }, "game.service.example", "service.example"),
            "check" => auth.Validate(argument) == null ? "invalid" : auth.GetTokenClaims(argument)?.FirstOrDefault(c => c.Type == "uid")?.Value ?? "invalid",
            "decode" => decoder.GetPayload(argument)?.SerializeToJson() ?? "invalid",
            "google" => await google.GetUserDetailsAsync(argument) is { } account ? $"{account.GoogleUserId} {account.Email} {account.Name}" : "invalid",
            "apple" => apple.AppleIdValidate(argument)?.Subject ?? "invalid",
            "facebook-id" => facebook.FacebookIdValidate(argument)?.Subject ?? "invalid",
            "facebook" => facebook.ValidateToken(argument) ?? "invalid",
            _ => "commands: login <uid>, check <token>, decode <token>, google <idToken>, apple <idToken>, facebook-id <idToken>, facebook <accessToken>",
        });
    }
    catch (Exception e)
    {
        // Only the message is printed, and the loop goes on with the next line.
        Console.WriteLine(e.Message);
    }
}

// Stopping the host ends the hosted loops; the using declaration then disposes the host.
await host.StopAsync();
