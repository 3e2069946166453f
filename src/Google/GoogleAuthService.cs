/*
 * Checks a Google ID token by sending it to Google's tokeninfo endpoint. The reply is accepted
 * only when its aud value is one of the client ids given to Initialize. An accepted reply is
 * reduced to a GoogleAccountInfo, and every failure path logs and returns null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ServerEngine.Auth.Google;

public sealed class GoogleAuthService: IGoogleAuthService
{
    private readonly ILogger<GoogleAuthService> _logger;
    
    /// <summary>
    /// Accepted client ids. The list is empty until Initialize, so every token is rejected before
    /// then.
    /// </summary>
    private readonly List<string> _tokenAuds;

    public static string GoogleApiTokenInfoUrl = "https://www.googleapis.com/oauth2/v3/tokeninfo?id_token={0}";

    public GoogleAuthService(IServiceProvider serviceProvider)
    {
        var loggerFactory =  serviceProvider.GetService<ILoggerFactory>();
        _logger = loggerFactory.CreateLogger<GoogleAuthService>();
        
        _tokenAuds = new ();
    }

    public void Initialize(List<string> tokenAuds)
    {
        // Appends without clearing, so calling again adds to the list and duplicates are kept.
        _tokenAuds.AddRange(tokenAuds);
        
        _logger.LogInformation($"::: GoogleAuthService initialized.");
    }

    public bool IsValidAud(string aud)
    {
        return _tokenAuds.Contains(aud);
    }
    
    /// <summary>
    /// Returns null, and never throws, for a non-200 reply, a foreign audience, a timeout or a
    /// network error. A body that deserializes to null makes apiTokenInfo.aud throw, and the
    /// general catch turns that into null.
    /// </summary>
    public async Task<GoogleAccountInfo> GetUserDetailsAsync(string providerToken)
    {
        try
        {
            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // The token is escaped, so that it stays one query value.
            var url = new Uri(string.Format(GoogleApiTokenInfoUrl, Uri.EscapeDataString(providerToken)));
            using var httpResponseMessage = await httpClient.GetAsync(url);
            
            if (httpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                _logger.LogError($"httpResponseMessage status code: {httpResponseMessage.StatusCode}");
                return null;
            }
            
            var content  = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var apiTokenInfo = JsonConvert.DeserializeObject<GoogleApiTokenInfo>(content);

            var isValidTokenAud = _tokenAuds.Contains(apiTokenInfo.aud);
            if (!isValidTokenAud)
            {
                _logger.LogError("Google API Token Info aud field ({0}) not containing the required client id", apiTokenInfo.aud);
                return null;
            }

            return new GoogleAccountInfo()
            {
                Email = apiTokenInfo.email,
                FirstName = apiTokenInfo.given_name,
                LastName = apiTokenInfo.family_name,
                Name = apiTokenInfo.name,
                GoogleUserId = apiTokenInfo.sub,
            };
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
}
