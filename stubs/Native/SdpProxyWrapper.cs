// Stand-in for the native local-proxy library (sdp_proxy), written for this project. The proxy's
// state is kept in memory (nothing listens); each registered gateway's tunnel is read on a thread
// that hands control packets to the gateway's VpnCtrlCallback and a closed tunnel to its
// VpnCloseCallback.
namespace Shared.Proxy;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

public static class SdpProxyWrapper
{
    public delegate void ProxyErrorCallback(string message, IntPtr param);
    public delegate void ProxyLogCallback(string message, int level);
    public delegate void ProxyPacCallback(string pacUrl);
    public delegate void VpnCloseCallback(long id, IntPtr param);
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    private const byte VpnTypeCtrl = 250;

    private static readonly ConcurrentDictionary<IntPtr, ProxyState> States = new();
    private static long _lastId;

    // Every proxy created and not yet freed (for inspection).
    public static ICollection<ProxyState> Proxies => States.Values;

    public static IntPtr sdp_proxy_new()
    {
        var proxy = (IntPtr)Interlocked.Increment(ref _lastId);
        States[proxy] = new ProxyState();
        return proxy;
    }

    public static void sdp_proxy_free(IntPtr proxy) => States.TryRemove(proxy, out _);

    // Blocks until sdp_proxy_stop; the PAC URL is reported once running.
    public static int sdp_proxy_run(IntPtr proxy)
    {
        var p = States[proxy];
        p.PacChanged();
        p.Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr proxy) => States[proxy].Stopped.Set();

    // Drops every gateway with its routes.
    public static void sdp_proxy_reset(IntPtr proxy)
    {
        var p = States[proxy];
        lock (p)
        {
            p.Gateways.Clear();
            p.Routes.Clear();
            p.ExcludedRoutes.Clear();
        }
        p.PacChanged();
    }

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => States[proxy].ListenHost = host;
    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => States[proxy].PacListenHost = host;
    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) => States[proxy].ListenPorts = (port, maxPorts);
    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts) => States[proxy].PacListenPorts = (port, maxPorts);

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level) => States[proxy].LogCallback = (callback, level);
    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param) => States[proxy].ErrorCallback = (callback, param);
    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => States[proxy].PacCallback = callback;

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => States[proxy].CurrentPacScript = script;

    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script)
    {
        States[proxy].CurrentPacScript = script;
        States[proxy].PacChanged();
    }

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostPort) => States[proxy].DefaultProxy = hostPort;
    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp) => Add(proxy, p => p.NoProxy, regexp);

    // Returns the native id of the registered gateway (site).
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var p = States[proxy];
        var gateway = new ProxyGateway(Interlocked.Increment(ref _lastId), name, ip4, ip6, tunnel);
        lock (p)
            p.Gateways[gateway.Id] = gateway;
        p.Log(LogLevel.Info, $"Gateway '{name}' added with id {gateway.Id}");
        new Thread(() => ReadTunnel(p, gateway, ctrlCallback, ctrlParam, closeCallback, closeParam)) { IsBackground = true }.Start();
        return gateway.Id;
    }

    public static void sdp_proxy_del_gateway(IntPtr proxy, long siteId)
    {
        var p = States[proxy];
        lock (p)
        {
            if (!p.Gateways.Remove(siteId))
                return;
            p.Routes.RemoveAll(r => r.SiteId == siteId);
            p.ExcludedRoutes.RemoveAll(r => r.SiteId == siteId);
        }
        p.Log(LogLevel.Info, $"Gateway {siteId} removed");
        p.PacChanged();
    }

    public static void sdp_proxy_add_route(IntPtr proxy, string ip, string mask, long siteId) => AddRoute(States[proxy], p => p.Routes, new ProxyRoute(ip, mask, siteId));
    public static void sdp_proxy_del_route(IntPtr proxy, string ip, string mask, long siteId) => DelRoute(States[proxy], p => p.Routes, new ProxyRoute(ip, mask, siteId));
    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string ip, string mask, long siteId) => AddRoute(States[proxy], p => p.ExcludedRoutes, new ProxyRoute(ip, mask, siteId));
    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string ip, string mask, long siteId) => DelRoute(States[proxy], p => p.ExcludedRoutes, new ProxyRoute(ip, mask, siteId));

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server) => Add(proxy, p => p.DnsServers, server);
    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain) => Add(proxy, p => p.DnsSearchDomains, domain);
    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string tagDomains) => States[proxy].DnsRewriter = (dnsServers, tagDomains);

    private static void Add(IntPtr proxy, Func<ProxyState, List<string>> list, string value)
    {
        var p = States[proxy];
        lock (p)
        {
            if (!list(p).Contains(value))
                list(p).Add(value);
        }
    }

    // A route needs a registered gateway.
    private static void AddRoute(ProxyState p, Func<ProxyState, List<ProxyRoute>> routes, ProxyRoute route)
    {
        lock (p)
        {
            if (!p.Gateways.ContainsKey(route.SiteId))
            {
                p.Error($"No gateway {route.SiteId} for route {route.Ip}/{route.Mask}");
                return;
            }
            if (routes(p).Contains(route))
                return;
            routes(p).Add(route);
            p.Log(LogLevel.Info, $"{(routes(p) == p.Routes ? "Route" : "Excluded route")} {route.Ip}/{route.Mask} added to gateway {route.SiteId}");
        }
        p.PacChanged();
    }

    private static void DelRoute(ProxyState p, Func<ProxyState, List<ProxyRoute>> routes, ProxyRoute route)
    {
        lock (p)
        {
            if (!routes(p).Remove(route))
                return;
            p.Log(LogLevel.Info, $"{(routes(p) == p.Routes ? "Route" : "Excluded route")} {route.Ip}/{route.Mask} removed from gateway {route.SiteId}");
        }
        p.PacChanged();
    }

    private static void ReadTunnel(ProxyState p, ProxyGateway gateway, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        byte[]? packet;
        while ((packet = SslWrapper.ReadPacket(gateway.Tunnel)) != null)
        {
            if (packet[0] != VpnTypeCtrl)
                continue;
            var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                ctrlCallback(gateway.Id, pinned.AddrOfPinnedObject(), packet.Length, ctrlParam);
            }
            finally
            {
                pinned.Free();
            }
        }
        // A gateway removed before its tunnel closed is not reported.
        bool registered;
        lock (p)
            registered = p.Gateways.ContainsKey(gateway.Id);
        if (registered)
            closeCallback(gateway.Id, closeParam);
    }

    public sealed record ProxyGateway(long Id, string Name, string Ip4, string Ip6, uint Tunnel);

    public sealed record ProxyRoute(string Ip, string Mask, long SiteId);

    public sealed class ProxyState
    {
        private int _pacVersion;

        public string ListenHost { get; set; } = "";
        public string PacListenHost { get; set; } = "";
        public (ushort Port, sbyte Max) ListenPorts { get; set; }
        public (ushort Port, sbyte Max) PacListenPorts { get; set; }
        public (ProxyLogCallback Callback, int Level)? LogCallback { get; set; }
        public (ProxyErrorCallback Callback, IntPtr Param)? ErrorCallback { get; set; }
        public ProxyPacCallback? PacCallback { get; set; }
        public string CurrentPacScript { get; set; } = "";
        public string? DefaultProxy { get; set; }
        public List<string> NoProxy { get; } = new();
        public Dictionary<long, ProxyGateway> Gateways { get; } = new();
        public List<ProxyRoute> Routes { get; } = new();
        public List<ProxyRoute> ExcludedRoutes { get; } = new();
        public List<string> DnsServers { get; } = new();
        public List<string> DnsSearchDomains { get; } = new();
        public (string DnsServers, string TagDomains)? DnsRewriter { get; set; }
        public ManualResetEventSlim Stopped { get; } = new();

        // The PAC script is served on the first PAC port under a name that changes with its content.
        public string PacUrl => $"http://{PacListenHost}:{PacListenPorts.Port}/sdp_proxy_pac_{_pacVersion}.js";

        public void PacChanged()
        {
            Interlocked.Increment(ref _pacVersion);
            PacCallback?.Invoke(PacUrl);
        }

        public void Log(LogLevel level, string message)
        {
            if (LogCallback is { } log && (int)level >= log.Level)
                log.Callback(message, (int)level);
        }

        public void Error(string message) => ErrorCallback?.Callback(message, ErrorCallback.Value.Param);
    }
}
