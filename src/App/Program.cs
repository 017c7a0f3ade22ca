namespace Shared.Client.App;

using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Debug;
using Shared.Proxy;

public static class Program
{
    private const string Usage = "Options: --data DIR (default ./data), --vpn-driver HOST:PORT, --proxy-driver, --source-address ADDR, --web";

    /// <summary>
    /// Serves the user interface on standard input and output until it asks to quit or closes
    /// the input; logs go to standard error and to DIR/logs/client.log.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var dataDirectory = "data";
        var isWeb = false;
        var appSettings = new AppSettings();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data" when i + 1 < args.Length: dataDirectory = args[++i]; break;
                case "--vpn-driver" when i + 1 < args.Length: appSettings.VpnDriverEndpoint = args[++i]; break;
                case "--proxy-driver": appSettings.UseProxyDriver = true; break;
                case "--source-address" when i + 1 < args.Length: appSettings.SourceAddress = args[++i]; break;
                case "--web": isWeb = true; break;
                default:
                    Console.Error.WriteLine($"Unknown option '{args[i]}'. {Usage}");
                    return 2;
            }
        }
        appSettings.ClientType = isWeb ? ClientType.Web : ClientType.Desktop;
        if (appSettings.UseProxyDriver)
        {
            appSettings.ProxyAutoConfig = new OsProxySettings(Path.Combine(dataDirectory, "os-proxy.json"));
        }

        var logDirectory = Path.Combine(dataDirectory, "logs");
        Directory.CreateDirectory(logDirectory);
        await using var logFile = new StreamWriter(new FileStream(Path.Combine(logDirectory, "client.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        Console.SetError(TextWriter.Synchronized(new TeeTextWriter(Console.Error, logFile)));

        var app = new ClientApp(dataDirectory, appSettings);
        using var rpc = app.Serve(Console.OpenStandardOutput(), Console.OpenStandardInput(), isWeb);
        Log.Info($"Started with data folder '{Path.GetFullPath(dataDirectory)}'.");
        while (!app.Shutdown.IsCompleted && !rpc.Completion.IsCompleted)
        {
            await Task.WhenAny(Task.Delay(500), app.Shutdown, rpc.Completion).ConfigureAwait(false);
            try
            {
                await app.SessionCollectionLogic.ProcessAsync(Time.Now).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Processing the sessions failed: {ex.Message}");
            }
        }

        await app.SessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
        Log.Info("Stopped.");
        return 0;
    }
}
