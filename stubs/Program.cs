namespace Stubs;

using System.Text.Json.Nodes;
using Stubs.Controller;
using Stubs.Gateway;
using Stubs.VpnDriver;

public static class Program
{
    /// <summary>
    /// Starts the stand-ins with the settings file given first (default stubs/stubs.json); later
    /// arguments "section.key=value" override a setting. Ctrl+C or SIGTERM stops them.
    /// </summary>
    public static int Main(string[] args)
    {
        var settingsFile = args.Length > 0 && !args[0].Contains('=') ? args[0] : "stubs/stubs.json";
        var settings = JsonNode.Parse(File.ReadAllText(settingsFile))!;
        foreach (var setting in args.Where(arg => arg.Contains('=')).Select(arg => arg.Split('=', 2)))
        {
            var name = setting[0].Split('.', 2);
            // A value that is not JSON (e.g. a path) is taken as a string.
            try
            {
                settings[name[0]]![name[1]] = JsonNode.Parse(setting[1]) ?? setting[1];
            }
            catch (System.Text.Json.JsonException)
            {
                settings[name[0]]![name[1]] = setting[1];
            }
        }

        var controllerSettings = settings["controller"]!;
        using var controller = ControllerStub.Start(
            (string)controllerSettings["dataFile"]!, (string)controllerSettings["stateDir"]!,
            (int?)controllerSettings["port"] ?? 0, (int?)controllerSettings["minApiVersion"] ?? 1,
            (bool?)controllerSettings["serveNextCa"] ?? false);
        Console.WriteLine($"Controller stand-in: URL {controller.BaseUrl} CA fingerprint {controller.CaFingerprint}");
        using var vpnDriver = VpnDriverStub.Start((int?)settings["vpnDriver"]?["port"] ?? 47100);
        Console.WriteLine($"VPN driver stand-in on 127.0.0.1:{vpnDriver.Port}");
        // The gateways behind the VPN driver check the tokens with the controller stand-in's key.
        var dataFile = (string)controllerSettings["dataFile"]!;
        vpnDriver.GatewayRelay = new GatewayRelay(vpnDriver, controller.TokenPublicKeyPem, () => JsonNode.Parse(File.ReadAllText(dataFile)));
        // The gateways the data file names take the proxy driver's tunnels on their loopback ports.
        var gateways = JsonNode.Parse(File.ReadAllText(dataFile))!["users"]!.AsArray()
            .SelectMany(user => user!["sites"]!.AsArray()).SelectMany(site => site!["gateways"]!.AsArray())
            .DistinctBy(gateway => int.Parse(((string)gateway!["host"]!).Split(':')[^1]))
            .Select(gateway => GatewayServer.Start((string)gateway!["name"]!, int.Parse(((string)gateway["host"]!).Split(':')[^1]))
                .UseControlChannels(controller.TokenPublicKeyPem, () => JsonNode.Parse(File.ReadAllText(dataFile))))
            .ToList();
        gateways.ForEach(gateway => Console.WriteLine($"Gateway stand-in {gateway.Name} on 127.0.0.1:{gateway.Port}"));

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        gateways.ForEach(gateway => gateway.Dispose());
        return 0;
    }
}
