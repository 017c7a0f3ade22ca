/*
 * Tests profile URL parsing, choosing a session in a group by priority or by weight, keeping
 * profiles on disk across a restart, and admin-pushed profile configuration. Each test runs on a
 * temp directory that is created for the test class instance and deleted in Dispose, so on-disk
 * profiles never carry over between tests. The URL constants come from SessionCollectionLogicTests
 * through the static using.
 */
namespace Client.Tests.Session;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Xunit;
using static SessionCollectionLogicTests;

public class ProfileRulesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The refused cases are a string that is not a URL, plain http, a URL without caFingerprint,
    /// and a negative weight.
    /// </summary>
    [Theory]
    [InlineData("not a url")]
    [InlineData("http://a.test/?caFingerprint=AA&idp=local")]
    [InlineData("https://a.test/?idp=local")]
    [InlineData("https://a.test/?caFingerprint=AA&idp=local&group=g&weight=-1")]
    public void NonProfileUrlsAreRefused(string url)
    {
        Assert.Null(Profile.FromUrl(url));
    }

    [Fact]
    public void ProfileUrlCarriesTheControllerAndGroup()
    {
        var profile = Profile.FromUrl("https://a.test:8443/ctl?caFingerprint=AB12&nextCaFingerprint=CD34&idp=local&name=Work&group=g&priority=2&weight=7")!;

        // The query is dropped from the controller URL, while scheme, host, port and path are
        // kept.
        Assert.Equal("https://a.test:8443/ctl", profile.ControllerUrl);
        // The hex fingerprints come back lower-cased: AB12 becomes ab12.
        Assert.Equal(("ab12", "cd34", "local", "Work"), (profile.CaFingerprint, profile.NextCaFingerprint, profile.IdentityProviderName, profile.Name));
        Assert.Equal(("g", 2, 7), (profile.Grouping!.Name, profile.Grouping.Priority, profile.Grouping.Weight));
        // ExtractedId does not change with host case or with the optional name, group and
        // next-fingerprint fields, but it does change with the identity provider.
        Assert.Equal(profile.ExtractedId, Profile.FromUrl("https://A.test:8443/ctl?caFingerprint=AB12&idp=local")!.ExtractedId);
        Assert.NotEqual(profile.ExtractedId, Profile.FromUrl("https://a.test:8443/ctl?caFingerprint=AB12&idp=other")!.ExtractedId);
    }

    [Fact]
    public async Task SelectionTakesTheFirstAvailableByPriorityAndRetriesAfterAWhile()
    {
        var now = DateTimeOffset.Now;
        // a has the better priority (1), but it went unavailable 10 seconds ago; the list is given
        // as [b, a] so the result cannot come from list order.
        var a = new FakeSessionLogic(Profile.FromUrl(A)!) { UnavailableAt = now.AddSeconds(-10) };
        var b = new FakeSessionLogic(Profile.FromUrl(B)!);
        List<ISessionLogic> group = [b, a];

        Assert.Same(b, await group.SelectSessionLogicAsync(now, CancellationToken.None));

        // Once the unavailability is RetryAfter old, a is tried again and wins on priority.
        a.UnavailableAt = now - SessionLogicListExtensions.RetryAfter;
        Assert.Same(a, await group.SelectSessionLogicAsync(now, CancellationToken.None));
    }

    [Fact]
    public void WeightedChoiceFollowsTheWeights()
    {
        var e = new FakeSessionLogic(Profile.FromUrl(E)!);
        var b = new FakeSessionLogic(Profile.FromUrl(B)!);
        List<ISessionLogic> group = [e, b];

        // With weights 1 for e and 5 for b, a draw of 0 lands on e and draws 1 through 5 land on
        // b.
        Assert.Same(e, group.SelectSessionLogicOnWeight(new FixedRandom(0)));
        Assert.Same(b, group.SelectSessionLogicOnWeight(new FixedRandom(1)));
        Assert.Same(b, group.SelectSessionLogicOnWeight(new FixedRandom(5)));
    }

    [Fact]
    public void ProfilesSurviveARestartAndFollowACaMigration()
    {
        var setup = new Setup(_dir);
        var setupLogic = new SetupLogic(setup, new SessionCollection(setup), new FakeSettingsManager());
        // validateOnly accepts D without storing it, which is why only C is left after the
        // restart.
        Assert.True(setupLogic.AddProfileFromUrl(D, validateOnly: true));
        Assert.True(setupLogic.AddProfileFromUrl(C, validateOnly: false));
        // The migration is written to disk; the test then expects the stored fingerprint to be ff
        // while ExtractedId stays the same as C's.
        setup.MigrateProfilesCaFingerprints("cc", "ff");

        var restarted = new Setup(_dir);
        var sessions = new SessionCollection(restarted);
        // Building SetupLogic over a reloaded Setup queues the stored profile for addition and for
        // selection, as the dequeues below show.
        _ = new SetupLogic(restarted, sessions, new FakeSettingsManager());

        var profile = Assert.Single(sessions.Profiles);
        Assert.Equal(("ff", Profile.FromUrl(C)!.ExtractedId), (profile.CaFingerprint, profile.ExtractedId));
        Assert.True(sessions.TryDequeueSessionAddition(out var added) && added.ExtractedId == profile.ExtractedId);
        Assert.True(sessions.TryDequeueSessionSelection(out var selected) && selected.ExtractedId == profile.ExtractedId);
    }

    [Fact]
    public async Task AdminProfileConfigurationWaitsForTheUserUnlessForced()
    {
        var setup = new Setup(_dir);
        var settings = new FakeSettingsManager();
        var setupLogic = new SetupLogic(setup, new SessionCollection(setup), settings);
        setupLogic.AddProfileFromUrl(C, validateOnly: false);
        var collective = new ConfiguringCollectiveIdentifier { CaFingerprint = "cc" };
        var configuration = new ProfileSettingsContract { ControlledByAdmin = true, Profiles = [C.Replace("c.test", "c2.test")] };

        // Without Force the configuration is accepted and its collective is recorded, but the
        // stored profile is left as it was until it is applied from disk.
        Assert.True(setupLogic.HandleProfileConfiguration(configuration, collective, applyProfilesDirectly: false));
        Assert.Equal(["cc"], settings.ProfilesControlledByAdminCollectives);
        Assert.Equal("c.test", Assert.Single(setup.Profiles).Name);

        await setupLogic.ApplyProfileConfigurationsFromDiskAsync();
        // A fresh Setup reads the directory again, which proves the replacement was saved and not
        // only held in memory.
        Assert.Equal("c2.test", Assert.Single(new Setup(_dir).Profiles).Name);

        configuration.Force = true;
        configuration.Profiles = [D];
        // With Force the profiles are applied at once, and the call returns false.
        Assert.False(setupLogic.HandleProfileConfiguration(configuration, new ConfiguringCollectiveIdentifier { CaFingerprint = "dd" }, applyProfilesDirectly: false));
        Assert.Contains(setup.Profiles, p => p.Name == "d.test");
    }

    /// <summary>
    /// Only Next(int) is overridden; it always returns the given value, which makes the weighted
    /// choice predictable.
    /// </summary>
    private class FixedRandom(int value) : Random
    {
        public override int Next(int maxValue) => value;
    }
}
