/*
 * Plain result object that GetUserDetailsAsync fills from the checked token info fields.
 */
namespace ServerEngine.Auth.Google;

public sealed class GoogleAccountInfo
{
    public string Email { get; set; }
    
    public string FirstName { get; set; }
    
    public string LastName { get; set; }
    
    public string Name { get; set; }
    
    public string GoogleUserId { get; set; }
}
