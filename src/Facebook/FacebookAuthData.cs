/*
 * JSON shape of the data object in a debug_token reply. GetDebugToken fills it by property name,
 * and ValidateToken reads only is_valid and user_id.
 */
using Newtonsoft.Json;

namespace ServerEngine.Auth.Facebook;

public class FacebookAuthData
{
    public string app_id { get; set; }
    public string type { get; set; }
    public string application { get; set; }
    public bool is_valid { get; set; }
    public double expires_at { get; set; }
    public double data_access_expires_at { get; set; }
    public string user_id { get; set; }
}
