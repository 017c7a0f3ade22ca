namespace Client.Tests.Controller;

using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Stubs.Controller;

/// <summary>
/// The controller stand-in on a free port with its own data file (its CA state folder is shared by
/// the tests of a class), and the sign-in classes joined as a session joins them.
/// </summary>
public sealed class ControllerHarness : IDisposable, ISystemInformationProvider, IDeviceClaimsHandler
{
    /// <summary>
    /// The one site every user with sites receives: one route and one gateway. It is spliced into
    /// the users' entries below as raw JSON.
    /// </summary>
    private const string Site = """{"name":"Office","routes":["10.10.0.0/16"],"gateways":[{"name":"gw1","host":"gw1.localhost:47301","vpnProtocol":"Tls","weight":1}]}""";

    /// <summary>
    /// A temporary folder of this harness alone, holding users.json and test files; Dispose deletes
    /// it with all its contents.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    public readonly string StateDir;
    /// <summary>
    /// Not readonly, because a test can stop the stub and start another on the same port and state
    /// folder.
    /// </summary>
    public ControllerStub Stub;
    public readonly Shared.Client.Logic.Components.Setup.Setup Setup;
    public readonly MemorySecureStorage Storage = new();
    public readonly TokenProvider Tokens = new();
    public readonly OverrideSrcIpProvider SrcIp = new();
    public readonly Shared.Client.Logic.Provider.CertificateProvider Certificates;
    public readonly ControllerApi Api;
    public readonly ControllerLoginApi LoginApi;

    public ControllerHarness(string stateDir, int minApiVersion = 1, bool requireStoredCa = false)
    {
        StateDir = stateDir;
        // The $$ raw string makes single braces literal JSON, and only {{Site}} is interpolated.
        // With userLimit 1, a second user is refused while one is signed in. bob's OTP is required
        // and of type RadiusChallenge, carol has no sites, and alice has a secret OTP and a
        // message of the day.
        File.WriteAllText(Path.Combine(Dir, "users.json"), $$"""
            {"userLimit":1,"providers":[{"id":"6f1c2a8e-3b7d-4c1a-9e55-0a1b2c3d4e5f","name":"local","type":"Credentials"}],"users":[
            {"username":"alice","password":"pw","motd":"hi","otp":{"type":"Secret","code":"123456"},"sites":[{{Site}}]},
            {"username":"bob","password":"pw","otp":{"required":true,"type":"RadiusChallenge","code":"654321"},"sites":[{{Site}}]},
            {"username":"carol","password":"pw"},
            {"username":"dave","password":"pw","sites":[{{Site}}]}]}
            """);
        Stub = ControllerStub.Start(Path.Combine(Dir, "users.json"), stateDir, minApiVersion: minApiVersion);
        Certificates = new(Storage, Tokens);
        // Setup is assigned inside the argument list, so it exists before the API that uses it.
        Api = new ControllerApi(Storage, this, Certificates, Tokens, Setup = new Shared.Client.Logic.Components.Setup.Setup(stateDir), this, SrcIp, 5);
        LoginApi = new ControllerLoginApi(Api, Certificates, Storage, Tokens, requireStoredCa);
    }

    public ControllerUrl Url => new(Stub.BaseUrl);

    /// <summary>
    /// Initialization checks the stub's own CA fingerprint unless told otherwise. A null next-CA
    /// fingerprint is passed through with the null-forgiving operator. The cast throws if the named
    /// provider is not a credential provider.
    /// </summary>
    public CredentialProvider Initialize(string? caFingerprint = null, string? nextCaFingerprint = null)
    {
        LoginApi.InitializeController(Url, caFingerprint ?? Stub.CaFingerprint, "local", nextCaFingerprint!, out var provider, out _, out _);
        return (CredentialProvider)provider;
    }

    /// <summary>
    /// Every call initializes the controller again before signing in, so repeated sign-ins in one
    /// test take the full path each time.
    /// </summary>
    public async Task<LoginData> LoginAsync(string username, string password = "pw")
    {
        var provider = Initialize();
        provider.Credentials = new Credentials { Username = username, Password = password };
        var loginData = new LoginData { IdentityProvider = provider, ControllerUrl = Url };
        await LoginApi.LoginAsync(loginData, new AuthenticationDisplayMessages());
        return loginData;
    }

    /// <summary>
    /// The interface members below hold no state: a device-claims update completes at once and no
    /// device-claims token is ever given.
    /// </summary>
    public DeviceInfo DeviceInfo { get; } = new();
    public void SetWebInformation(string locale, string os, string deviceId, object browser) { }
    public DeviceClaimsToken? DeviceClaimsToken => null;
    public void CleanUp() { }
    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) => Task.CompletedTask;

    /// <summary>
    /// The login API is disposed before the stub it talks to. Only Dir is deleted, because StateDir
    /// belongs to the class fixture.
    /// </summary>
    public void Dispose()
    {
        LoginApi.Dispose();
        Stub.Dispose();
        Directory.Delete(Dir, true);
    }
}
