/*
 * Parses a compact JWT string with JwtSecurityToken and returns the whole token, its payload, or
 * only its subject claim. Each method catches any exception, logs its message under the method's
 * name and returns null, so callers must check for null.
 */
using System;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;

namespace ServerEngine.Auth
{
    public sealed class JWTDecoder
    {
        private readonly ILogger<JWTDecoder> _logger;

        public JWTDecoder(ILogger<JWTDecoder> logger)
        {
            _logger = logger;
        }

        public string GetGoogleId(string tokenString)
        {
            try
            {
                var token = new JwtSecurityToken(tokenString);

                // Sub reads the "sub" claim and is null when the payload lacks it, so a null
                // result here does not always mean the string failed to parse.
                return token.Payload.Sub;
            }
            catch (Exception ex)
            {
                _logger.LogError($"GetGoogleId - {ex.Message}");

                return null;
            }
        }

        public JwtPayload GetPayload(string tokenString)
        {
            try
            {
                var token = new JwtSecurityToken(tokenString);

                return token.Payload;
            }
            catch (Exception ex)
            {
                _logger.LogError($"GetPayload - {ex.Message}");

                return null;
            }
        }

        public JwtSecurityToken DecodeTokenString(string tokenString)
        {
            try
            {
                return new JwtSecurityToken(tokenString);
            }
            catch (Exception ex)
            {
                _logger.LogError($"DecodeTokenString - {ex.Message}");

                return null;
            }
        }
    }
}
