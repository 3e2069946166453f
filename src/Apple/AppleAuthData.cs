/*
 * Plain mutable holder of string identity fields and an unsigned timestamp; it carries no logic of
 * its own.
 */
namespace ServerEngine.Auth.Apple;

public sealed class AppleAuthData
{
    public string PlayerId { get; set; }
    
    public string BundleId { get; set; }
    
    public string Name { get; set; }
    
    public string PublicKeyUrl { get; set; }
    
    public string Signature { get; set; }
    
    public string Salt { get; set; }
    
    public ulong Timestamp { get; set; }
}
