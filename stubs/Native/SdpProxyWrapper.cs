// Stand-in for the native local-proxy library (sdp_proxy), written for this project.
namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void ProxyErrorCallback(string message, IntPtr param);
    public delegate void ProxyLogCallback(string message, int level);
    public delegate void ProxyPacCallback(string pacUrl);
    public delegate void VpnCloseCallback(long id, IntPtr param);
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    public static IntPtr sdp_proxy_new() => throw new NotImplementedException();
    public static void sdp_proxy_free(IntPtr proxy) => throw new NotImplementedException();
    public static int sdp_proxy_run(IntPtr proxy) => throw new NotImplementedException();
    public static void sdp_proxy_stop(IntPtr proxy) => throw new NotImplementedException();
    public static void sdp_proxy_reset(IntPtr proxy) => throw new NotImplementedException();

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => throw new NotImplementedException();
    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => throw new NotImplementedException();
    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) => throw new NotImplementedException();
    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) => throw new NotImplementedException();

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level) => throw new NotImplementedException();
    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param) => throw new NotImplementedException();
    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => throw new NotImplementedException();

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => throw new NotImplementedException();
    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => throw new NotImplementedException();
    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostPort) => throw new NotImplementedException();
    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp) => throw new NotImplementedException();

    // Returns the native id of the registered gateway (site).
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam) => throw new NotImplementedException();
    public static void sdp_proxy_del_gateway(IntPtr proxy, long siteId) => throw new NotImplementedException();

    public static void sdp_proxy_add_route(IntPtr proxy, string ip, string mask, long siteId) => throw new NotImplementedException();
    public static void sdp_proxy_del_route(IntPtr proxy, string ip, string mask, long siteId) => throw new NotImplementedException();
    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string ip, string mask, long siteId) => throw new NotImplementedException();
    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string ip, string mask, long siteId) => throw new NotImplementedException();

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server) => throw new NotImplementedException();
    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain) => throw new NotImplementedException();
    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string tagDomains) => throw new NotImplementedException();
}
