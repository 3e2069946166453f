/*
 * Plain data holder with three settable properties and no behavior.
 */
namespace ServerEngine.Auth;

public class AuthToken
{
    public string Uid { get; set; }
    public DateTime SignedTime { get; set; }
    public string GameVersion { get; set; }
}
