namespace Stubs;

using System.Text.Json.Nodes;
using Stubs.VpnDriver;

public static class Program
{
    // Starts the stand-ins with the settings file given (default stubs/stubs.json); Ctrl+C stops them.
    public static int Main(string[] args)
    {
        var settings = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "stubs/stubs.json"))!;
        using var vpnDriver = VpnDriverStub.Start(settings["vpnDriver"]?["port"]?.GetValue<int>() ?? 47100);
        Console.WriteLine($"VPN driver stand-in on 127.0.0.1:{vpnDriver.Port}");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
