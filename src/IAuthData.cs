/*
 * Per-connection identity data: a read-only IPAddress plus settable Uid, Pid and GameVersion.
 */
namespace ServerEngine.Auth
{
    public interface IAuthData
    {
        string IPAddress { get; }
        string Uid { get; set; }
        string Pid { get; set; }
        string GameVersion { get; set; }
    }
}
