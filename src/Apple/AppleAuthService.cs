/*
 * Validates Apple ID identity tokens and keeps Apple's public signing keys current. Initialize
 * stores the expected bundle id, sets the initialized flag and downloads the key set once,
 * blocking the caller. ExecuteAsync runs as a hosted background loop: it waits in 20-second steps
 * until that flag is set, then downloads the key set again every 20 seconds. AppleIdValidate
 * decodes a token, checks its issuer and aud claim, then verifies the signature and lifetime
 * against the last downloaded keys. Those keys sit in a static list that all instances share.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Diagnostics.CodeAnalysis;

namespace ServerEngine.Auth.Apple
{
    public sealed class AppleAuthService : BackgroundService
    {
        #region fields
        private readonly ILogger<AppleAuthService> _logger;
        private readonly JWTDecoder _jwtDecoder;
        /// <summary>
        /// Seconds between key refreshes, and between checks while the service is not yet
        /// initialized.
        /// </summary>
        private const int DELAY_SEC = 20;
        #endregion

        #region public
        /// <summary>
        /// Key set endpoint; it is static but not const, so it can be reassigned at runtime.
        /// </summary>
        public static string APPLE_ID_JWKS = "https://appleid.apple.com/auth/keys";
        /// <summary>
        /// Compared exactly with the token's iss; the later handler check reuses the token's own
        /// issuer, so this is the fixed-value issuer test.
        /// </summary>
        public const string APPLE_ID_ISS = "https://appleid.apple.com";
        #endregion

        #region properties
        private bool _isInitialized { get; set; }
        private string _appleBundleId { get; set; }
        /// <summary>
        /// Null until the first successful download, then replaced as a whole list on each refresh,
        /// so readers see either the old set or the new one.
        /// </summary>
        private static List<JsonWebKey> _appleIdAuthKeys { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Throws if no ILoggerFactory is registered, because GetService then returns null.
        /// </summary>
        public AppleAuthService(IServiceProvider serviceProvider)
        {
            var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            _logger = loggerFactory.CreateLogger<AppleAuthService>();
            _jwtDecoder = new JWTDecoder(loggerFactory.CreateLogger<JWTDecoder>());
        }
        #endregion

        #region methods
        /// <summary>
        /// The flag is set before the fetch so the background loop starts refreshing. Fetch errors
        /// are only logged, so Initialize returns even when no keys were loaded.
        /// </summary>
        public void Initialize(string appleBundleId)
        {
            _appleBundleId = appleBundleId;
            _isInitialized = true;

            FetchAuthKeys().GetAwaiter().GetResult();
            _logger.LogInformation($"::: AppleAuthService Initialized. AppleBundleId:{appleBundleId}");
        }

        public JwtSecurityToken AppleIdValidate(string tokenString)
        {
            var token = _jwtDecoder.DecodeTokenString(tokenString);
            if (token == null)
                return null;

            // iss 검증
            if (!APPLE_ID_ISS.Equals(token.Issuer))
            {
                _logger.LogError($"token issuer not match. {token.Issuer}");
                return null;
            }

            // client id 검증
            var clientIdClaim = token.Claims.Where(d => d.Type == "aud").FirstOrDefault();
            // Only the first aud claim is checked, so a token with several audiences is judged by
            // that one.
            if (clientIdClaim == null)
            {
                _logger.LogError($"claim aud is null.");
                return null;
            }

            // aud 검증
            if (!_appleBundleId.Equals(clientIdClaim.Value))
            {
                _logger.LogError($"apple id validate aud error. - {clientIdClaim.Value}");
                return null;
            }

            var emailClaim = token.Claims.Where(d => d.Type == "email").FirstOrDefault();
            if (emailClaim != null)
            {
                var email = emailClaim.Value;
            }

            // Issuer and audiences come from the token itself, which was already checked above;
            // this handler pass mainly checks the signature and exp/nbf lifetime against the
            // fetched keys.
            var validationParameters = new TokenValidationParameters
            {
                ValidIssuer = token.Issuer,
                ValidAudiences = token.Audiences,
                ValidateLifetime = true,
                IssuerSigningKeys = _appleIdAuthKeys,
                RequireSignedTokens = true,
                ValidateIssuerSigningKey = false
            };

            JwtSecurityTokenHandler jwtHandler = new JwtSecurityTokenHandler();
            jwtHandler.InboundClaimTypeMap.Clear();
            try
            {
                // Throws on a bad signature, an expired token or no matching key; the validated
                // principal is discarded and the decoded token is returned instead.
                jwtHandler.ValidateToken(tokenString, validationParameters, out _);
            }
            catch (Exception ex)
            {
                _logger.LogError($"apple id validation error - {ex.Message}");
                return null;
            }

            return token;
        }

        /// <summary>
        /// One-shot form of the background loop body; on any failure the previously fetched keys
        /// stay in place.
        /// </summary>
        private async Task FetchAuthKeys()
        {
            try
            {
                using (var httpClient = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(30),
                })
                {

                    // Throws HttpRequestException on a non-success status, and
                    // TaskCanceledException when the 30-second timeout elapses.
                    var rawData = await httpClient.GetByteArrayAsync(APPLE_ID_JWKS);
                    if (rawData == null)
                    {
                        _logger.LogError($"========================== AppleIdAuthKey Update Failed. raw data is null ==========================");
                        return;
                    }

                    if (rawData.Length < 1)
                    {
                        _logger.LogError($"========================== AppleIdAuthKey Update Failed. ==========================");
                        return;
                    }

                    // A body that does not parse as a key set throws, which the general catch
                    // below logs.
                    _appleIdAuthKeys = new JsonWebKeySet(Encoding.Default.GetString(rawData)).Keys.ToList();
                }
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogError($"task exception: {ex.Message}");
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError($"[{ex.StatusCode}] {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message ?? "");
            }
        }
        #endregion

        #region overrides
        /// <summary>
        /// If one refresh fails, the keys stay unchanged and the next try comes DELAY_SEC later.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (stoppingToken.IsCancellationRequested == false)
            {
                if (!_isInitialized)
                {
                    // When stoppingToken is cancelled, this delay throws outside the try, which
                    // ends the loop and the service.
                    await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
                    continue;
                }

                try
                {
                    using (var httpClient = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(30),
                    })
                    {

                        var rawData = await httpClient.GetByteArrayAsync(APPLE_ID_JWKS);
                        if (rawData == null)
                        {
                            _logger.LogError($"========================== AppleIdAuthKey Update Failed. raw data is null ==========================");
                            await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
                            continue;
                        }

                        if (rawData.Length < 1)
                        {
                            _logger.LogError($"========================== AppleIdAuthKey Update Failed. ==========================");
                            await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
                            continue;
                        }

                        _appleIdAuthKeys = new JsonWebKeySet(Encoding.Default.GetString(rawData)).Keys.ToList();
                    }
                }
                catch (TaskCanceledException ex)
                {
                    // Here this means the HTTP timeout, since the request is not given
                    // stoppingToken.
                    _logger.LogError($"task exception: {ex.Message}");
                }
                catch (HttpRequestException ex)
                {
                    _logger.LogError($"[{ex.StatusCode}] {ex.Message}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message ?? "");
                }

                // The wait after every attempt, successful or not, so refreshes happen about every
                // 20 seconds plus the request time.
                await Task.Delay(TimeSpan.FromSeconds(DELAY_SEC), stoppingToken);
            }
        }
        #endregion
    }
}
