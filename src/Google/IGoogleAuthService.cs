/*
 * Contract for Google sign-in: set the accepted audiences, test one aud, and resolve a provider
 * token to account info.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerEngine.Auth.Google
{
    public interface IGoogleAuthService
    {
        void Initialize(List<string> tokenAuds);
        bool IsValidAud(string aud);
        Task<GoogleAccountInfo> GetUserDetailsAsync(string providerToken);
    }
}
