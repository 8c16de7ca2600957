/*
 * Proxy options given to ServerConfiguration.UpdateProxySettings, which copies and saves them.
 */
namespace DistributedLicense.Configuration
{
    public interface IProxySettings
    {
        bool UseProxy { get; }
        string Username { get; }
        string Password { get; }
        string? Url { get; }
    }
}
