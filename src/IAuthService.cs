/*
 * Contract for the server's own JWTs: Initialize sets the signing secret and expiry minutes, after
 * which tokens can be generated from claims, validated, or read back as claims or a principal.
 */
using System.Security.Claims;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;

namespace ServerEngine.Auth
{
    public interface IAuthService
    {
        JwtSecurityToken Validate(string token);
        JwtSecurityToken GenerateToken(Claim[] claims, string audience, string issuer);
        IEnumerable<Claim> GetTokenClaims(string token);
        ClaimsPrincipal GetClaimPrincipal(string token);
        void Initialize(string secretKey, int expireMinutes);
    }
}
