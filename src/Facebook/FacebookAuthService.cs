/*
 * Checks Facebook logins in two ways. FacebookIdValidate checks a signed ID token locally against
 * issuer, audience, lifetime and downloaded signing keys. ValidateToken asks the Graph debug_token
 * endpoint whether an access token is valid and returns its user id. The constructor fetches the
 * OpenID configuration once, blocking. Initialize then stores the app id and secret and starts the
 * background loop, which refreshes the configuration and key list every 20 seconds. Both checks
 * use _appId, so Initialize must run first.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerEngine.Auth.Facebook;

public sealed class FacebookAuthService : BackgroundService, IFacebookAuthService
{
	private readonly ILogger<FacebookAuthService> _logger;
	private readonly HttpClient _httpClient;
	private readonly JWTDecoder _jwtDecoder;

	/// <summary>
	/// Stays false until Initialize runs; until then ExecuteAsync only sleeps and never fetches
	/// keys.
	/// </summary>
	private bool _isInitialized { get; set; }

	/// <summary>
	/// Seconds between refresh passes, and also the idle wait while uninitialized.
	/// </summary>
	private const int DELAY_SEC = 20;

	private FacebookOpenIdConfiguration _facebookOpenIdConfiguration { get; set; }

	public static string FACEBOOK_OPENID_CONFIGURATION = "https://www.facebook.com/.well-known/openid-configuration";
	public static string FACEBOOK_GRAPH_API = "https://graph.facebook.com";

	private string _appId { get; set; }
	private string _secretCode { get; set; }
	/// <summary>
	/// Static, so every instance shares it. It is null until the first successful key download, and
	/// a later failed download keeps the old list.
	/// </summary>
	private static List<JsonWebKey> _jwksAuthKeys { get; set; }


	public FacebookAuthService(IServiceProvider serviceProvider)
	{
		var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
		_logger = loggerFactory.CreateLogger<FacebookAuthService>();
		
		_httpClient = new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(30),
		};

		_httpClient.BaseAddress = new Uri(FACEBOOK_GRAPH_API);
		_jwtDecoder = new JWTDecoder(loggerFactory.CreateLogger<JWTDecoder>());
		
		// Blocks the constructor on a network call; a failed fetch leaves the config null, and
		// FacebookIdValidate then returns null until the loop refreshes it.
		_facebookOpenIdConfiguration = GetOpenIdConfiguration().GetAwaiter().GetResult();
	}
	
	public void Initialize(string appId, string secretCode)
	{
		_appId = appId;
		_secretCode = secretCode;
		
		_logger.LogInformation($"::: FacebookAuthService initialized.");
		_isInitialized = true;
	}

	/// <summary>
	/// Returns the decoded token only when every check passes, and null otherwise. Cheap checks on
	/// the unverified token run first: its issuer must equal the cached configuration's issuer, and
	/// its aud claim must equal _appId. Signature and lifetime are checked last. A null _appId
	/// throws here instead of returning null.
	/// </summary>
	public JwtSecurityToken FacebookIdValidate(string tokenString)
	{
		var facebookToken = _jwtDecoder.DecodeTokenString(tokenString);
		if (facebookToken == null)
		{
			return null;
		}

		// A missing configuration counts as a mismatch, so every token is rejected until a fetch
		// succeeds.
		var validIssuer = _facebookOpenIdConfiguration?.issuer;
		if (validIssuer == null || !validIssuer.Equals(facebookToken.Issuer))
		{
			_logger.LogError("FB token issuer not match. " + facebookToken.Issuer);
			return null;
		}

		var audClaim = facebookToken.Claims.Where(d => d.Type == "aud").FirstOrDefault();
		if (audClaim == null)
		{
			_logger.LogError("FB claim aud is null.");
			return null;
		}
		var fromAppId = audClaim.Value;
		
		if (!_appId.Equals(fromAppId))
		{
			_logger.LogError("facebook id validate aud error. - " + fromAppId);
			return null;
		}

		// Issuer and audience were already compared above, so the token's own values go here. What
		// remains is the signature check against _jwksAuthKeys and the expiry check.
		var validationParameters = new TokenValidationParameters
		{
			ValidIssuer = facebookToken.Issuer,
			ValidAudiences = facebookToken.Audiences,
			ValidateLifetime = true,
			IssuerSigningKeys = _jwksAuthKeys,
			RequireSignedTokens = true,
			ValidateIssuerSigningKey = false,
		};

		var tokenHandler = new JwtSecurityTokenHandler();
		// Stops the handler from renaming short JWT claim types to long claim URIs; the principal
		// it builds is discarded anyway.
		tokenHandler.InboundClaimTypeMap.Clear();
		
		try
		{
			_ = tokenHandler.ValidateToken(tokenString, validationParameters, out var _);
		}
		catch(Exception e)
		{
			_logger.LogError("facebook id validation error - " + e.Message);
			return null;
		}

		return facebookToken;
	}

	/// <summary>
	/// Fetches and deserializes the OpenID discovery document with its own 30-second client. Any
	/// failure, including a timeout reported as TaskCanceledException, is logged and yields null
	/// instead of throwing.
	/// </summary>
	public async Task<FacebookOpenIdConfiguration> GetOpenIdConfiguration()
	{
		try
		{
			using var httpClient = new HttpClient
			{
				Timeout = TimeSpan.FromSeconds(30),
			};
			
			using var response =  await httpClient.GetAsync(FACEBOOK_OPENID_CONFIGURATION);
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}

			var result = await response.Content.ReadAsStringAsync();
			if (result == null)
			{
				return null;
			}

			return JsonConvert.DeserializeObject<FacebookOpenIdConfiguration>(result);
		}
		catch(TaskCanceledException e)
		{
			_logger.LogError("task exception: " + e.Message);
			return null;
		}
		catch (HttpRequestException e)
		{
			_logger.LogError($"[{e.StatusCode}] {e.Message}");
			return null;
		}
		catch (Exception e)
		{
			_logger.LogError(e.Message ?? "");
			return null;
		}
	}

	/// <summary>
	/// Returns null when the download fails or is empty; the caller then keeps the previous keys.
	/// </summary>
	private async Task<List<JsonWebKey>> GetAuthKeys(string jwksUri)
	{
		try
		{
			using var httpClient = new HttpClient
			{
				Timeout = TimeSpan.FromSeconds(30),
			};
			
			var rawData =  await httpClient.GetByteArrayAsync(jwksUri);
			if (rawData == null)
			{
				_logger.LogError("========================== Facebook AuthKey Update Failed. raw data is null ==========================");
				return null;
			}
			
			if (rawData.Length < 1)
			{
				_logger.LogError("========================== Facebook AuthKey Update Failed. ==========================");
				return null;
			}
			
			return new JsonWebKeySet(Encoding.Default.GetString(rawData)).Keys.ToList();
		}
		catch(TaskCanceledException e)
		{
			_logger.LogError("task exception: " + e.Message);
		}
		catch (HttpRequestException e)
		{
			_logger.LogError($"[{e.StatusCode}] {e.Message}");
		}
		catch (Exception e)
		{
			_logger.LogError(e.Message ?? "");
		}
		
		return null;
	}
	
	/// <summary>
	/// Blocks on the remote check. Returns the user id only when Facebook reports the token valid,
	/// and null for any failure.
	/// </summary>
	public string ValidateToken(string token)
	{
		FacebookAuthData facebookAuthData = GetDebugToken(token).GetAwaiter().GetResult();
		if (facebookAuthData == null)
		{
			return null;
		}

		if (!facebookAuthData.is_valid)
		{
			return null;
		}

		return facebookAuthData.user_id;
	}
	
	private async Task<FacebookAuthData> GetDebugToken(string accessToken)
	{
		try
		{
			// The access_token value is the app id and secret joined by a pipe; only the input
			// token is escaped.
			var url = $"debug_token?input_token={Uri.EscapeDataString(accessToken)}&access_token={_appId}|{_secretCode}";

			using var response = await _httpClient.GetAsync(url);
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}

			var result = await response.Content.ReadAsStringAsync();
			if (result == null)
			{
				return null;
			}
			
			var jsonTable = JObject.Parse(result);
			// A reply with no data field makes json null; the catch below then returns null.
			var json = jsonTable.SelectToken("data");
			return JsonConvert.DeserializeObject<FacebookAuthData>(json.ToString());
		}
		catch (Exception e)
		{
			_logger.LogError(e.Message ?? "");
			return null;
		}
	}
	
	/// <summary>
	/// Runs until the host stops it. Each pass after Initialize fetches the configuration, and only
	/// when that succeeds does it download keys from its jwks_uri. A null download keeps the
	/// previous keys. Cancelling stoppingToken during a delay throws and ends the loop.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		while (!stoppingToken.IsCancellationRequested)
		{
			if (!_isInitialized) 
			{
				await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
				continue;
			}
			
			try
			{
				var facebookOpenIdConfiguration = await GetOpenIdConfiguration();
				if(facebookOpenIdConfiguration != null)
				{
					_facebookOpenIdConfiguration = facebookOpenIdConfiguration;
					_jwksAuthKeys = await GetAuthKeys(_facebookOpenIdConfiguration.jwks_uri) ?? _jwksAuthKeys;
				}
			}
			catch (HttpRequestException e)
			{
				_logger.LogError($"[{e.StatusCode}] {e.Message}");
			}

			await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
		}
	}
}

public class FacebookOpenIdConfiguration
{
	public string issuer { get; set; }
	public string authorization_endpoint { get; set; }
	public string jwks_uri { get; set; }
}
