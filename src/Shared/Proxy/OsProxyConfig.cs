/*
 * Settings for a proxy setup: a PAC URL with its enabled flag, one HTTP proxy, a proxy count and
 * an override string, plus a blocking download of the PAC script.
 */
namespace Shared.Proxy;

using Shared.Debug;

public class OsProxyConfig
{
    /// <summary>
    /// One client is shared by all instances, and the 10-second timeout bounds how long
    /// GetProxyAutoConfigScript can block.
    /// </summary>
    private static readonly HttpClient PacClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public OsProxySetting HttpProxy { get; set; } = new();
    public int TotalProxies { get; set; }
    public string? ProxyOverride { get; set; }

    // Content of the PAC script at AutoConfigUrl; empty when no PAC URL is in use or it cannot be read.
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
            return string.Empty;
        try
        {
            // Send is the synchronous HttpClient call, so the caller's thread waits for the whole
            // response.
            using var response = PacClient.Send(new HttpRequestMessage(HttpMethod.Get, AutoConfigUrl));
            // A non-success status throws HttpRequestException, which the filter below turns into
            // an empty result.
            response.EnsureSuccessStatusCode();
            using var reader = new StreamReader(response.Content.ReadAsStream());
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or NotSupportedException or UriFormatException)
        {
            Log.Warn($"Could not read the PAC script at '{AutoConfigUrl}': {e.Message}");
            return string.Empty;
        }
    }
}
