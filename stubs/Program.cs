namespace Stubs;

using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Stubs.Gateway;
using Stubs.VpnDriver;

public static class Program
{
    // Starts the stand-ins with the settings file given (default stubs/stubs.json); Ctrl+C stops them.
    public static int Main(string[] args)
    {
        var settings = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "stubs/stubs.json"))!;
        using var vpnDriver = VpnDriverStub.Start(settings["vpnDriver"]?["port"]?.GetValue<int>() ?? 47100);
        Console.WriteLine($"VPN driver stand-in on 127.0.0.1:{vpnDriver.Port}");
        // The gateways check the tokens with the controller stand-in's key, that of its CA.
        var gateway = settings["gateway"]!;
        var caFile = (string)gateway["controllerCa"]!;
        var dataFile = (string)gateway["dataFile"]!;
        if (File.Exists(caFile))
        {
            using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));
            vpnDriver.GatewayRelay = new GatewayRelay(vpnDriver, ca.PublicKey.GetRSAPublicKey()!.ExportSubjectPublicKeyInfoPem(),
                () => File.Exists(dataFile) ? JsonNode.Parse(File.ReadAllText(dataFile)) : null);
            Console.WriteLine("Gateway stand-ins behind the VPN driver stand-in");
        }
        else
        {
            Console.WriteLine($"No gateway stand-ins: '{caFile}' is made by the controller stand-in's first start");
        }

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
