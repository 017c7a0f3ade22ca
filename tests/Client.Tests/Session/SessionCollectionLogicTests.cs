/*
 * Tests how SessionCollectionLogic picks, switches, removes and signs out sessions. The
 * constructor wires a real Setup, SessionCollection, SetupLogic and SessionLogicFactory over a
 * temp directory. The tests then put FakeSessionLogic instances straight into SessionLogics, so
 * ProcessAsync acts on fakes whose Calls show what it did. Profiles are queued through SetupLogic
 * or SessionCollection, and the queue is acted on by the next ProcessAsync.
 */
namespace Client.Tests.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Xunit;

public class SessionCollectionLogicTests : IDisposable
{
    /// <summary>
    /// A, B and E form group g with priorities 1, 2, 3 and weights 0, 5, 1; C and D belong to no
    /// group.
    /// </summary>
    public const string A = "https://a.test/?caFingerprint=AA&idp=local&group=g&priority=1&weight=0";
    public const string B = "https://b.test/?caFingerprint=BB&idp=local&group=g&priority=2&weight=5";
    public const string E = "https://e.test/?caFingerprint=EE&idp=local&group=g&priority=3&weight=1";
    public const string C = "https://c.test/?caFingerprint=CC&idp=local";
    public const string D = "https://d.test/?caFingerprint=DD&idp=local";

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Setup _setup;
    private readonly SessionCollection _sessions;
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _logic;
    private readonly Time _now = Time.Now;

    public SessionCollectionLogicTests()
    {
        _setup = new Setup(_dir);
        _sessions = new SessionCollection(_setup);
        _setupLogic = new SetupLogic(_setup, _sessions, new FakeSettingsManager());
        var factory = new SessionLogicFactory(new AppSettings(), null!, null!, new OverrideSrcIpProvider(), _setup, _sessions);
        _logic = new SessionCollectionLogic(factory, _sessions, new ClientIdleLogic());
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A session for the URL's profile, stored in the setup unless only the session is wanted.
    /// </summary>
    private FakeSessionLogic Session(string url, bool store = true)
    {
        var session = new FakeSessionLogic(Profile.FromUrl(url)!);
        _sessions.SessionLogics.Add(session);
        // With store false the test adds the profile itself through SetupLogic, which also queues
        // it for the collection logic.
        if (store) _setup.Profiles.Add(session.Profile);
        return session;
    }

    [Fact]
    public async Task AddedProfileBecomesCurrentAndASwitchSuspendsTheSignedInOne()
    {
        var c = Session(C, store: false);
        var d = Session(D, store: false);

        Assert.True(_setupLogic.AddProfileFromUrl(C, validateOnly: false));
        // The queued addition makes c current, and ProcessAsync reports true; c is processed once.
        Assert.True(await _logic.ProcessAsync(_now));
        Assert.Same(c, _sessions.CurrentSessionLogic);
        Assert.Equal(["process"], c.Calls);

        // Because c is signed in, switching to d suspends c first; c is still processed
        // afterwards, as its calls show.
        c.ConnectionStatus = ConnectionStatus.LoggedIn;
        _setupLogic.AddProfileFromUrl(D, validateOnly: false);
        await _logic.ProcessAsync(_now);

        Assert.Same(d, _sessions.CurrentSessionLogic);
        Assert.Equal(["process", "suspend", "process"], c.Calls);
        Assert.Equal(["process"], d.Calls);
    }

    [Fact]
    public async Task RemovingTheCurrentSessionSelectsTheNextByPriority()
    {
        var a = Session(A);
        var b = Session(B);
        Session(E);
        await _logic.ProcessAsync(_now);
        // All three profiles are stored, and a has the best priority, so it becomes current.
        Assert.Same(a, _sessions.CurrentSessionLogic);

        // Removing the profile disposes its session and drops it from the list; b (priority 2)
        // then beats e (priority 3).
        await _setupLogic.RemoveProfileAsync(a.Profile);
        await _logic.ProcessAsync(_now);

        Assert.Same(b, _sessions.CurrentSessionLogic);
        Assert.Contains("dispose", a.Calls);
        Assert.DoesNotContain(a, _sessions.SessionLogics);
    }

    [Fact]
    public async Task CancelledSelectionWithNoCurrentSessionPicksByWeight()
    {
        var a = Session(A);
        var b = Session(B);
        a.UnavailableAt = b.UnavailableAt = _now.ToDateTimeOffset();
        // Aborting from OnSendCurrentState cancels the profile selection as soon as it is offered,
        // while both sessions are unavailable and none is current.
        _logic.OnSendCurrentState += _logic.AbortProfileSelection;

        Assert.True(await _logic.ProcessAsync(_now));

        // A has weight 0, so the weighted choice always takes B.
        Assert.Same(b, _sessions.CurrentSessionLogic);
        Assert.False(_logic.ProfileSelectionOngoing);
    }

    [Fact]
    public async Task FailoverFlagIsConsumedOnce()
    {
        var c = Session(C);
        var d = Session(D);
        await _logic.ProcessAsync(_now);
        Assert.Same(c, _sessions.CurrentSessionLogic);

        // The pending mark turns the next switch into a completed failover; once cleared, a plain
        // switch back to c leaves the flag false.
        _logic.MarkFailoverPending();
        _sessions.QueueSessionSelection(d.Profile);
        await _logic.ProcessAsync(_now);
        Assert.True(_logic.FailoverJustCompleted);

        _logic.ClearFailoverJustCompleted();
        _sessions.QueueSessionSelection(c.Profile);
        await _logic.ProcessAsync(_now);
        Assert.Same(c, _sessions.CurrentSessionLogic);
        Assert.False(_logic.FailoverJustCompleted);
    }

    [Fact]
    public async Task LogoutSignsOutTheWholeGroup()
    {
        var a = Session(A);
        var b = Session(B);
        var c = Session(C);
        _sessions.QueueSessionSelection(a.Profile);
        await _logic.ProcessAsync(_now);
        a.ConnectionStatus = b.ConnectionStatus = c.ConnectionStatus = ConnectionStatus.LoggedIn;

        // Signing out while a is current reaches every signed-in session of a's group, here a and
        // b, but not the ungrouped c.
        _logic.Logout(false, null!);

        Assert.Contains("logout", a.Calls);
        Assert.Contains("logout", b.Calls);
        Assert.DoesNotContain("logout", c.Calls);
    }

    [Fact]
    public async Task IdleLogicSignsOutOnlySessionsPastTheirTimeout()
    {
        // ClientIdleLogic is called directly. Both sessions time out after 5 minutes: c has been
        // idle for 6, so it is signed out with an error message, and d has been idle for 4, so it
        // is left alone.
        var c = new FakeSessionLogic(Profile.FromUrl(C)!) { ConnectionStatus = ConnectionStatus.LoggedIn, InactivityTimeout = TimeSpan.FromMinutes(5) };
        var d = new FakeSessionLogic(Profile.FromUrl(D)!) { ConnectionStatus = ConnectionStatus.LoggedIn, InactivityTimeout = TimeSpan.FromMinutes(5) };
        c.LastActivity = _now.ToDateTimeOffset().AddMinutes(-6);
        d.LastActivity = _now.ToDateTimeOffset().AddMinutes(-4);

        await new ClientIdleLogic().ProcessAsync(_now, [c, d]);

        Assert.Equal(["logout"], c.Calls);
        Assert.NotNull(c.LoginErrorMessage);
        Assert.Empty(d.Calls);
    }
}
