namespace ServerEngine.Common.Util;

/// <summary>
/// The server's clock; token expiry is counted from it.
/// </summary>
public static class TimeUtil
{
    public static DateTime UtcNow => DateTime.UtcNow;
}
