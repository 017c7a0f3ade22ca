using Shared.Client.Logic.Components.Sites.Types;
using System;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using System.Threading;
using Shared.Vpn;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        VpnDeployment _vpnDeployment;
        bool _redeploying = false;
        IntPtr _proxyPtr;
        Thread _sdpProxyThread;
        static IProxyAutoConfig _proxyAutoConfig;
        string _jsonDeployment;
        string _p12;
        string _ca;
        string _ip4;
        string _ip6;
        bool _proxyRunning;

        const string _debugName = "VPN Proxy Device";
        const string _dnsPolicyFallbackServer = "169.254.254.169";

        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        volatile bool _keepConnecting = true;
        int _connectingSites;
        readonly Sites _sites = new Sites();
        readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        readonly object _redeployLock = new object();

        static OsProxyConfig _currentOsProxyConfig = null; 
        readonly string _currentPacScript = string.Empty;
        static string _currentPacUrl = string.Empty;
        string _enforcePacScript = string.Empty;
        static bool _proxyPacUpdateDisabled = true;

        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // This handle is passed as the error callback parameter and is never freed, so the
            // instance stays reachable and the finalizer cannot run through ordinary collection.
            var handle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(handle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            // Clears a PAC URL left on the OS by an earlier run of this proxy, so the saved
            // "original" settings never point back at our own listener.
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // The existing OS PAC script is handed to the native proxy so it keeps honoring prior
            // rules.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // An upstream proxy is inherited only when exactly one OS proxy is configured and it
            // is HTTP.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                foreach (var proxyNoRegex in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    // "<local>" is skipped; only explicit host or IP patterns become no-proxy
                    // rules.
                    if (proxyNoRegex != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + proxyNoRegex);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, proxyNoRegex);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // Background thread so the native run loop does not keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        ~ProxyVpnDevice()
        {
            // _proxyRunning is true only while sdp_proxy_run is executing, so the pointer is freed
            // only after stop and join.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 { get { return _ip6; } }
        public string Ip4 { get { return _ip4; } }
        public bool IsRedeploying { get { return _redeploying; } }

        public void Connect() { }

        static protected void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            // param is the handle to the VpnProxySite allocated when the gateway was registered.
            GCHandle handle = GCHandle.FromIntPtr(param);
            VpnProxySite proxySite = (VpnProxySite)handle.Target;
            
            Log.Debug($"Vpn Control Packet Received on site: '{proxySite.Name}' ControlPacketLen: {len}");
            // Copies the native buffer into managed memory before handing it on, because the
            // buffer belongs to the native side.
            var ctrlPacket = new byte[len];
            System.Runtime.InteropServices.Marshal.Copy(buf, ctrlPacket, 0, len);
            proxySite.HandleControlPacket(ctrlPacket, len, true);
        }

        static protected void VpnProxySiteClose(long id, IntPtr param)
        {
            // param is the handle to the device itself; the site is found by its native id.
            if (param != IntPtr.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(param);
                ProxyVpnDevice proxyVpnDevice = (ProxyVpnDevice)handle.Target;
                VpnProxySite proxySite = proxyVpnDevice.GetProxySiteByVpnId(id);
                // Closes that happen while a redeploy is in progress are ignored, because the
                // redeploy itself removes and reconnects gateways.
                if (!proxyVpnDevice.IsRedeploying && proxySite != null)
                {
                    Log.Info("Vpn Site '" + proxySite.Name + "' closed. Reconnecting.");
                    proxyVpnDevice.SetSiteStatus(proxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    proxyVpnDevice.ReconnectSite(proxySite);
                }
            }
        }

        static protected void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        static protected void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug: Log.Debug(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Dump: Log.Dump(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Error: Log.Error(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Fatal: Log.Fatal(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Info: Log.Info(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Trace: Log.Trace(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Warn: Log.Warn(_debugName.CreateCallerLog(message ?? "")); break;
                default: Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message)); break;
            }
        }

        /// <summary>
        /// Static because the native callback carries no instance parameter; it uses the static
        /// auto-config set by the most recent constructor.
        /// </summary>
        static protected void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    OsProxyConfig osProxyConfig = new OsProxyConfig()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
            }
        }

        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            // Linear scan, because the dictionary is keyed by site name, not by native id.
            lock (_vpnProxySites)
            {
                foreach (var proxysite in _vpnProxySites)
                {
                    if (proxysite.Value.ProxySiteId == id)
                    {
                        return proxysite.Value;
                    }
                }
            }
            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode = null)
        {
            // Status updates after Logout are dropped, because the deployment is null then.
            if (_vpnDeployment == null)
                return;

            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                // One site can expand into several status entries; each overwrites any entry with
                // the same key.
                var siteStatuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var kvp in siteStatuses)
                    _sites.Statuses[kvp.Key] = kvp.Value;
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            //Already deployed ?
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
                return;

            var thatDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            if (_jsonDeployment != null && thatDeployment.Equals(_vpnDeployment))
                return;

            // The flag suppresses reconnects from the close callback while the redeploy runs. A
            // Restart still redeploying is waited for, so two redeploys never run at once.
            lock (_redeployLock)
            {
                while (_redeploying)
                    Monitor.Wait(_redeployLock, 100);
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = thatDeployment;

                Redeploy(true);
            }
            catch
            {
                // A deploy that failed is not taken as done, so a retry deploys it again.
                _jsonDeployment = null;
                throw;
            }
            finally
            {
                lock (_redeployLock)
                    _redeploying = false;
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            //Ocultamos de los logs entitlement token y claims token
            var jsonMessage = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");

            bool error = false;
            lock (_vpnProxySites)
            {
                // Throws KeyNotFoundException if the site has not registered yet (or after Logout).
                var proxyVpnSite = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + proxyVpnSite.Name + " : " + jsonMessage);
                error = !proxyVpnSite.SendTo(Serializer.ToJson(contract.Message));
            }

            if (error)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            JsonNode jsonMessage = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, jsonMessage);
        }

        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            // Only one restart or redeploy runs at a time; a second request is dropped.
            lock (_redeployLock)
            {
                if (_redeploying)
                    return;
                _redeploying = true;
            }

            var thread = new Thread(() =>
            {
                try
                {
                    Logout(false);
                    // Logout(false) clears no state, so the pause only spaces the calls before the
                    // redeploy reconnects existing sites.
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                        _redeploying = false;
                }
            });

            thread.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            // Without undeploy, or with no deployment, nothing is torn down.
            if (undeploy && _vpnDeployment != null)
            {
                var thatDeployment = _vpnDeployment;
                _proxyPacUpdateDisabled = true;
                // Clearing this first stops ConnectSite retry loops and ReconnectSite calls while
                // the sites are torn down.
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                // Iterated and cleared under the dictionary's own lock, so a connect thread's
                // insert cannot interleave with the teardown.
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    var sites = thatDeployment?.Sites ?? new List<VpnSite>();
                    foreach (var site in sites)
                    {
                        if (_vpnProxySites.ContainsKey(site.Name) && _vpnProxySites[site.Name] != null)
                        {
                            VpnProxySite vpnProxySite = _vpnProxySites[site.Name];
                            Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
                            Thread.Sleep(500);  //Allow reconnect thread finish
                            vpnProxySite.Logout();
                            vpnProxySite.CloseTunnel(true);
                        }
                    }
                    _vpnProxySites.Clear();
                }

                // Status is published as disconnected before the entries are cleared, so listeners
                // see the final state.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
				}
                // A policy can leave its PAC URL in place after logout; otherwise the OS settings
                // captured at construction are restored.
                if (thatDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(thatDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + thatDeployment.ProxyAutoConfigUrl + "'");
                    OsProxyConfig osProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = thatDeployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info("Logout finished");
        }

        void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var sitePair in _sites.Statuses)
                {
                    sitePair.Value.Host = null;
                    sitePair.Value.Ip = null;
                    sitePair.Value.NatMode = null;
                    sitePair.Value.Status = "disconnected";
                    sitePair.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            // Ends the connect threads still running for the sites being replaced, so none of them
            // registers an old site or reports its status once the new sites are set up.
            _keepConnecting = false;
            while (_connectingSites > 0)
                Thread.Sleep(100);

            lock (_sites)
            {
                // A new deployment rebuilds the status table; a restart keeps existing entries.
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                        _sites.Statuses[site.Name] = new SiteStatus();
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string ip4 = null;
            string ip6 = null;

            _keepConnecting = true;

            // Drops all native gateways before re-adding, so ids from the previous deployment are
            // never reused, and closes the tunnels of the sites they replace.
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                foreach (var vpnProxySite in _vpnProxySites.Values)
                    vpnProxySite.CloseTunnel(false);
                _vpnProxySites.Clear();
            }

            foreach (var site in _vpnDeployment.Sites)
            {
                // The first site that carries each address family supplies the device-wide
                // address.
                if (ip4 == null)
                    ip4 = site.Ip4;
                if (ip6 == null)
                    ip6 = site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                var vpnProxySite = new VpnProxySite(site, this);

                ReconnectSite(vpnProxySite);

                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Blocks the native PAC callback from rewriting OS proxy settings while DNS is being
            // set up. The latest URL is still recorded in _currentPacUrl and applied once at the
            // end.
            _proxyPacUpdateDisabled = true;

            bool registeringSites = true;
            // Blocks until at least one site has connected and been registered, or until no
            // connect thread is left (no sites, or every site gave up). While a site keeps
            // retrying and none has connected, this loop does not return.
            while(registeringSites)
            {
                lock (_vpnProxySites)
                {
                    registeringSites = _vpnProxySites.Count == 0 && _connectingSites > 0;
                }
                // The loop sleeps at least once, even if a site registered before it started.
                Thread.Sleep(500); // We need to wait until a site has a valid SdpProxySiteId
            }

            // A logout during the wait ended the connect threads; there is nothing left to set up.
            if (_vpnDeployment == null)
                return;

            var hasSpecialDNSTag = false;
            var hasSearchDomains = false;
            var defaultDnsServers = new List<string>();
            var dnsServersToAdd = new List<string>();
            var tagDomains = new List<string>();
            foreach (var defaultDns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // Only IPv4 default servers are added, and only when an IPv4 address is assigned.
                if (defaultDns.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, defaultDns);
                    defaultDnsServers.Add(defaultDns);
                    Log.Info("Default DNS Server: " + defaultDns);
                }
            }

            foreach (var dnsSearchDomain in _vpnDeployment.SearchDomains ?? new List<string>()) 
            {
                var dnsServer = string.Empty;
                var dnsSearchDomainEntry = dnsSearchDomain;

                //Entry format:
                //dns.server.<IP of a DNS server resolvable from VPN>.<VPN DNS search domain>
                //Real-world examples:
                //dns.server.10.42.20.69.some.search.domain.com
                //dns.server.8.8.8.8.google.com
                //dns.server.of.google.in.my.ip.but.i.can.reach.com
                if (dnsSearchDomain.StartsWith("dns.server."))
                {
                    hasSpecialDNSTag = true;

                    int i;
                    var dotIndex = "dns.server.".Length;
                    // The tag is read as IPv6 when a colon appears anywhere after the prefix,
                    // otherwise as IPv4.
                    if (dnsSearchDomain.IndexOf(':', dotIndex) == -1) //IPv4 (Bad & Ugly support but no really needed)
                    {
                        
                        int count = 0;
                        i = dotIndex;
                        while (count < 4 && (i = dnsSearchDomain.IndexOf('.', i + 1)) != -1)
                            ++count;
                        dnsSearchDomainEntry = dnsSearchDomain.Substring(i + 1);
                        dnsServer = dnsSearchDomain.Substring(dotIndex, i - dotIndex);

                        tagDomains.Add(dnsSearchDomain);
                    }
                    else //IPv6 (Fair Support)
                    {
                        // An IPv6 server has no dots, so the first dot after the prefix ends it:
                        // "dns.server.fd00::53.corp" yields server "fd00::53" and domain "corp".
                        // With no dot at all, the entry is dropped with a warning.
                        i = dnsSearchDomain.IndexOf('.', dotIndex);
                        if (i != -1)
                        {
                            dnsSearchDomainEntry = dnsSearchDomain.Substring(i + 1);
                            dnsServer = dnsSearchDomain.Substring(dotIndex, i - dotIndex);

                            tagDomains.Add(dnsSearchDomain);
                        }
                        else
                        {
                            dnsSearchDomainEntry = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + dnsSearchDomain);
                        }
                    }

                }

                if (dnsSearchDomainEntry != string.Empty)
                {
                    //Special case the default domain
                    if (dnsSearchDomainEntry == "default" && dnsServer != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsServer);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        dnsServersToAdd.Add(dnsServer);
                    }
                    else if (dnsSearchDomainEntry == "nxdomain" && dnsServer != string.Empty)
                    {
                        // A tagged "nxdomain" entry is recognized and deliberately not registered.
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        hasSearchDomains = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dnsSearchDomainEntry);
                        if (dnsServer != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsServer + " will be used for Domain: " + dnsSearchDomainEntry);
                        } 
                        else
                        {
                            Log.Info("DNS Domain " + dnsSearchDomainEntry + " added");
                        }
                    }
                }
            }

            // Uses the fallback server only when search domains were added, no default server came
            // from a tag, and an IPv4 address is assigned. The single '&' is a logical AND here,
            // since both sides are bool.
            if(dnsServersToAdd.Count == 0 & hasSearchDomains && _ip4 != null)
            {
                //FALLBACK CASE as SSL_VERIFICATION_POLICY_DNS needs a features.dns.server value and we need to set someone
                //Its harmless because instead using DNS.Rewriter with a default path
                //we use rule exception routes (which are not added as routes later) 
                Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer + ""); 
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                dnsServersToAdd.Add(_dnsPolicyFallbackServer);
            }

            var dnsServersToAddJoined = string.Join(",", dnsServersToAdd);
            var tagDomainsJoined = string.Join(",", tagDomains);

            //We need to chec the dns marks just in case someone really puts a weird dns marks
            if (hasSpecialDNSTag)
            {
                // The rewriter gets a comma-joined list of the tag-derived servers and the full
                // original tagged entries, not the stripped domains.
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersToAddJoined, tagDomainsJoined);
            }

            _proxyPacUpdateDisabled = false;
            // Replays the last PAC URL the native proxy reported while updates were blocked. An
            // empty URL is ignored.
            ProxyPacUpdated(_currentPacUrl);

            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                OsProxyConfig osProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                var pacScript = osProxyConfig.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + pacScript);

                // Pushes the policy PAC script only when it changed since the last deploy.
                if (_enforcePacScript != pacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
                    _enforcePacScript = pacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
                return;

            // An id of -1 means the site is not registered with the native proxy. Otherwise the
            // old gateway is removed and the tunnel closed before a new connect thread starts.
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);  //Allow reconnect thread finish
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            Interlocked.Increment(ref _connectingSites);
            var t = new Thread(() =>
            {
                ConnectSite(site);
                Interlocked.Decrement(ref _connectingSites);
            });
            t.IsBackground = true;
            t.Start();

            // Gives the connect thread time to start before the caller moves on. It does not wait
            // for the connection itself.
            Thread.Sleep(50); //Allow to connect thread gather site Id
        }

        void ConnectSite(VpnProxySite site)
        {
            // A logout may happen between scheduling and running this thread.
            if (_vpnDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            // Copies the credentials locally, so a logout clearing the fields cannot change them
            // mid-loop.
            string p12 = _p12;
            string ca = _ca;

            if (p12 == null || ca == null)
            {
                Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
                return;
            }

            int sslErrorAttempts = 0;
            const int maxSslErrorAttempts = 5;

            // Retries until connected or until Logout or a redeploy clears _keepConnecting.
            // Certificate and CRL errors get 5 retries spaced 5 s apart, then mark the site Down.
            // Every other error retries every 2 s with no limit.
            while (_keepConnecting)
            {
                var err = site.Connect(p12, ca);
                if (err == VpnErrorCode.None && site.Tunnel != 0)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                    // These handles are never freed here, so the site and the device stay
                    // reachable from native callbacks. Each successful connect allocates two more
                    // handles.
                    GCHandle siteHandle = GCHandle.Alloc(site);
                    GCHandle deviceHandle = GCHandle.Alloc(this);

                    // Missing addresses are passed as empty strings rather than null to the native
                    // call.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                                                                site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "",
                                                                site.Tunnel,
                                                                vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                                                                vpnCloseCallback, GCHandle.ToIntPtr(deviceHandle));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var ipAndMask = route.Split('/');
                        // A route is added only if its address family matches an address the site
                        // holds: a colon means IPv6. A route with no '/' would make AddSiteRoute
                        // index past the split.
                        if ((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                              (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach (var route in site.ExcludedRoutes.Concat(site.DynamicExcludedRoutes))
                    {
                        var ipAndMask = route.Split('/');
                        if ((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                              (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    foreach (var route in site.DynamicRoutes)
                    {
                        var ipAndMask = route.Split('/');
                        if ((ipAndMask[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (ipAndMask[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }

                    }

                    // One successful registration ends the loop; later drops come back through the
                    // close callback.
                    break;
                }

                if (err == VpnErrorCode.BadClientCertificate ||
                          err == VpnErrorCode.BadServerCertificate ||
                          err == VpnErrorCode.BadCACertificate ||
                          err == VpnErrorCode.ServerNameError ||
                          err == VpnErrorCode.CrlMissing ||
                          err == VpnErrorCode.CrlCertRevoked)
                {
                    sslErrorAttempts++;
                    if (sslErrorAttempts <= maxSslErrorAttempts)
                    {
                        Log.Warn($"SSL Error ({err}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {sslErrorAttempts}/{maxSslErrorAttempts}");
                        // Returns early when Logout or a redeploy clears _keepConnecting, checked
                        // every 100 ms.
                        if (!SleepWithCancellation(5000)) // Wait 5 seconds for certificate issues
                        {
                            return; // Cancellation requested
                        }
                        continue;
                    }
                    else
                    {
                        Log.Warn($"Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, err);
                        return; // Give up after trying to reconnect due to SSL errors
                    }
                }

                // Normal retry for other errors
                if (!SleepWithCancellation(2000))
                {
                    return; // Cancellation requested
                }
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipAndMask = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ipAndMask[0], ipAndMask[1], siteId);
            }
        }

        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipAndMask = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, ipAndMask[0], ipAndMask[1], siteId);
            }
        }

        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipAndMask = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ipAndMask[0], ipAndMask[1], siteId);
            }
        }

        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipAndMask = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, ipAndMask[0], ipAndMask[1], siteId);
            }
        }

        void SdpProxyLoop()
        {
            _proxyRunning = true;

            if (_proxyPtr != IntPtr.Zero)
            {
                // Blocks until sdp_proxy_stop; a non-zero result throws on this background thread,
                // which ends the process.
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    throw new ApplicationException("SdpProxy Aborted!");
                }
            }
            
            _proxyRunning = false;
        }

        private bool SleepWithCancellation(int milliseconds)
        {
            const int checkInterval = 100; // Check cancellation every 100ms
            // A wait of 0 ms or less returns at once with the current flag.
            while (milliseconds > 0 && _keepConnecting)
            {
                var sleepTime = Math.Min(checkInterval, milliseconds);
                Thread.Sleep(sleepTime);
                milliseconds -= sleepTime;
            }
            return _keepConnecting; // Return true if not cancelled
        }
    }
}
