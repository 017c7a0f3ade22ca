/*
 * Runs a full sign-in against a local controller stub and VPN driver stub. A profile URL pointing
 * at the stub is added, the real session logic built by SessionLogicFactory is taken through a
 * credentials login, and ProcessAsync is looped until sites reach the driver. The tests then check
 * the signed-in state, the deployment, and that a forced client update offered by the controller
 * reaches the update logic exactly once. Each instance copies the stub user data into a temp
 * directory with the update added.
 */
namespace Client.Tests.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Stubs.Controller;
using Stubs.VpnDriver;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

public class SessionSignInTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly ControllerStub _controller;
    private readonly VpnDriverStub _driver = VpnDriverStub.Start(0);

    public SessionSignInTests()
    {
        // The project's data file, with a client update on offer.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/data/users.json")))!;
        data["clientUpdate"] = new JsonObject { ["file"] = "client-setup.bin", ["force"] = true };
        File.WriteAllText(Path.Combine(_dir, "users.json"), data.ToJsonString());
        // The installer body is what the update test downloads and hashes.
        File.WriteAllText(Path.Combine(_dir, "client-setup.bin"), "installer");
        _controller = ControllerStub.Start(Path.Combine(_dir, "users.json"), Path.Combine(_dir, "controller"));
    }

    public void Dispose()
    {
        _driver.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task ProfileFromUrlBecomesCurrentSignsInAndDeploysItsSites()
    {
        var (logic, session) = await SignInAsync(null);
        // await using disposes the collection logic at the end of the test.
        await using var _ = logic;

        Assert.Equal(ConnectionStatus.LoggedIn, session.ConnectionStatus);
        Assert.True(_driver.Deploys > 0);
    }

    [Fact]
    public async Task AnUpdateOfferedAtSignInReachesTheUpdateLogicOnce()
    {
        var updates = new RecordingUpdateLogic();
        var (logic, _) = await SignInAsync(updates);
        await using var _ = logic;
        // Extra rounds show the offer is not passed on again on later processing.
        for (var i = 0; i < 3; i++)
        {
            await logic.ProcessAsync(Time.Now);
        }

        var (url, force) = Assert.Single(updates.Triggered);
        Assert.True(force);
        using var http = new HttpClient();
        var installer = await http.GetByteArrayAsync(url);
        // The URL fragment must carry the lower-case hex SHA-256 of the bytes the controller
        // serves.
        Assert.Equal("#sha256=" + Convert.ToHexStringLower(SHA256.HashData(installer)), new Uri(url).Fragment);
    }

    private async Task<(SessionCollectionLogic, ISessionLogic)> SignInAsync(IVersionUpdateLogic? updates)
    {
        var setup = new Setup(Path.Combine(_dir, "client"));
        var sessions = new SessionCollection(setup);
        var setupLogic = new SetupLogic(setup, sessions, new FakeSettingsManager());
        var appSettings = new AppSettings { VpnDriverEndpoint = $"127.0.0.1:{_driver.Port}" };
        var factory = new SessionLogicFactory(appSettings, new FileSecureStorage(Path.Combine(_dir, "storage.json")), new SystemInformationProvider(),
            new OverrideSrcIpProvider(), setup, sessions, null, updates);
        var logic = new SessionCollectionLogic(factory, sessions, new ClientIdleLogic());

        Assert.True(setupLogic.AddProfileFromUrl($"{_controller.BaseUrl}?caFingerprint={_controller.CaFingerprint}&idp=local", false));
        // The first round creates the session, which then waits for credentials as its only
        // pending action.
        await logic.ProcessAsync(Time.Now);
        var session = sessions.CurrentSessionLogic!;
        var login = Assert.IsType<CredentialsLoginAction>(Assert.Single(session.ActionCenter.GetPendingConsumerActions()));
        login.Username = "alice";
        login.Password = new SecureBytes(Encoding.UTF8.GetBytes("alice-password"));
        // Not awaited yet, because finishing the login needs further ProcessAsync rounds.
        var submitted = login.SubmitWithProcessingAsync();

        // At most 100 rounds, 50 ms apart (about 5 seconds), stopping early once the driver has a
        // deployment and the submission has finished.
        for (var i = 0; i < 100 && (_driver.Deploys == 0 || !submitted.IsCompleted); i++)
        {
            await logic.ProcessAsync(Time.Now);
            await Task.Delay(50);
        }

        await submitted;
        Assert.Null(login.Error);
        return (logic, session);
    }

    /// <summary>
    /// Records each trigger and always reports success; its event ignores handlers, and
    /// StartUpdatingAsync throws, so any attempt to start an update fails the test.
    /// </summary>
    private class RecordingUpdateLogic : IVersionUpdateLogic
    {
        public readonly List<(string, bool)> Triggered = new();
        public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync { add { } remove { } }

        public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
        {
            Triggered.Add((url, forceUpdate));
            return Task.FromResult(true);
        }

        public bool HasPendingVersionUpdate() => false;
        public Task<(bool success, ErrorMessage? error)> StartUpdatingAsync() => throw new NotSupportedException();
    }
}
