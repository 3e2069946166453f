// A stand-in for the Apple, Google and Facebook sign-in services, so that ServerEngine.Auth can
// run on a machine that can't reach them. It makes one RSA key at start, signs id tokens with it
// (GET /sign-in/{provider}, in place of the sign-in on the player's device) and answers the calls
// that the library makes: the key set, Facebook's OpenID configuration, Google's tokeninfo and
// the Graph debug_token call. Start it with:
//   dotnet run --project stubs/SignInStub -- --urls http://127.0.0.1:5080 --FacebookAppId 1234 --FacebookSecret s3cret
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

Program.Build(args).Run();

public partial class Program
{
    private static readonly Dictionary<string, string> Issuers = new()
    {
        ["apple"] = "https://appleid.apple.com",
        ["google"] = "https://accounts.google.com",
        ["facebook"] = "https://www.facebook.com",
    };

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        var handler = new JsonWebTokenHandler();
        var appId = app.Configuration["FacebookAppId"];
        var appAccessToken = $"{appId}|{app.Configuration["FacebookSecret"]}";

        // Signature and lifetime always; the audience only when one is asked for.
        Task<TokenValidationResult> Check(string token, string audience) => handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = key,
            ValidateIssuer = false,
            ValidateAudience = audience != null,
            ValidAudience = audience,
            ClockSkew = TimeSpan.Zero,
        });

        app.MapGet("/sign-in/{provider}", (string provider, HttpRequest request) =>
        {
            if (!Issuers.TryGetValue(provider, out var issuer))
            {
                return Results.NotFound();
            }

            var minutes = int.TryParse(request.Query["minutes"], out var given) ? given : 60;
            var expires = DateTime.UtcNow.AddMinutes(minutes);
            var issuedAt = minutes > 0 ? DateTime.UtcNow : expires.AddMinutes(-1);
            return Results.Text(handler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Claims = request.Query.Where(q => q.Key != "minutes").ToDictionary(q => q.Key, q => (object)q.Value.ToString()),
                IssuedAt = issuedAt,
                NotBefore = issuedAt,
                Expires = expires,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            }));
        });

        app.MapGet("/auth/keys", () =>
        {
            var parameters = key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA", kid = key.KeyId, use = "sig", alg = "RS256",
                        n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent),
                    },
                },
            });
        });

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var self = $"{request.Scheme}://{request.Host}";
            return Results.Json(new
            {
                issuer = Issuers["facebook"],
                authorization_endpoint = $"{self}/sign-in/facebook",
                jwks_uri = $"{self}/auth/keys",
            });
        });

        app.MapGet("/oauth2/v3/tokeninfo", async (string id_token = null) =>
        {
            var result = await Check(id_token, null);
            if (!result.IsValid)
            {
                return Results.BadRequest(new { error = "invalid_token" });
            }

            var claims = ((JsonWebToken)result.SecurityToken).Claims;
            return Results.Json(claims.GroupBy(c => c.Type).ToDictionary(g => g.Key, g => g.First().Value));
        });

        // input_token stands in for a Facebook access token: a token of /sign-in/facebook.
        app.MapGet("/debug_token", async (string input_token = null, string access_token = null) =>
        {
            if (access_token != appAccessToken)
            {
                return Results.BadRequest(new { error = new { message = "Invalid OAuth access token.", type = "OAuthException", code = 190 } });
            }

            var result = await Check(input_token, appId);
            var token = handler.CanReadToken(input_token) ? handler.ReadJsonWebToken(input_token) : null;
            var expiresAt = token == null ? 0 : new DateTimeOffset(token.ValidTo).ToUnixTimeSeconds();
            return Results.Json(new
            {
                data = new
                {
                    app_id = appId, type = "USER", application = "SignInStub", is_valid = result.IsValid,
                    expires_at = expiresAt, data_access_expires_at = expiresAt, user_id = token?.Subject,
                },
            });
        });

        return app;
    }
}
