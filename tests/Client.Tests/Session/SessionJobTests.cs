namespace Client.Tests.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Stubs.Controller;
using Stubs.VpnDriver;
using System.Text;
using Xunit;

public class SessionJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly ControllerStub _controller;
    private readonly VpnDriverStub _driver = VpnDriverStub.Start(0);

    public SessionJobTests()
    {
        _controller = ControllerStub.Start(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/data/users.json")), Path.Combine(_dir, "controller"));
    }

    public void Dispose()
    {
        _driver.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task ProfileFromUrlBecomesCurrentSignsInAndDeploysItsSites()
    {
        var setup = new Setup(Path.Combine(_dir, "client"));
        var sessions = new SessionCollection(setup);
        var setupLogic = new SetupLogic(setup, sessions, new FakeSettingsManager());
        var appSettings = new AppSettings { VpnDriverEndpoint = $"127.0.0.1:{_driver.Port}" };
        var factory = new SessionLogicFactory(appSettings, new FileSecureStorage(Path.Combine(_dir, "storage.json")), new SystemInformationProvider(),
            new OverrideSrcIpProvider(), setup, sessions);
        await using var logic = new SessionCollectionLogic(factory, sessions, new ClientIdleLogic());

        Assert.True(setupLogic.AddProfileFromUrl($"{_controller.BaseUrl}?caFingerprint={_controller.CaFingerprint}&idp=local", false));
        await logic.ProcessAsync(Time.Now);
        var session = sessions.CurrentSessionLogic!;
        var login = Assert.IsType<CredentialsLoginAction>(Assert.Single(session.ActionCenter.GetPendingConsumerActions()));
        login.Username = "alice";
        login.Password = new SecureBytes(Encoding.UTF8.GetBytes("alice-password"));
        var submitted = login.SubmitWithProcessingAsync();

        for (var i = 0; i < 100 && (_driver.Deploys == 0 || !submitted.IsCompleted); i++)
        {
            await logic.ProcessAsync(Time.Now);
            await Task.Delay(50);
        }

        await submitted;
        Assert.Null(login.Error);
        Assert.Equal(ConnectionStatus.LoggedIn, session.ConnectionStatus);
        Assert.True(_driver.Deploys > 0);
    }
}
