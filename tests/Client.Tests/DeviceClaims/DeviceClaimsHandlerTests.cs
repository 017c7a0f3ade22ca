/*
 * Runs DeviceClaimsHandler against a scripted download function. It checks that a claim comes from
 * a script only when the script matches the controller's checksum, and that only missing or
 * changed scripts are fetched. The list of downloads records each file name requested, in order.
 */
namespace Client.Tests.DeviceClaims;

using System.Security.Cryptography;
using System.Text;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Xunit;

public class DeviceClaimsHandlerTests
{
    /// <summary>
    /// Each claim names the script file whose output becomes its value.
    /// </summary>
    private static readonly List<OnDemandClaimContract> Claims =
    [
        new() { Name = "a", Command = "runScript", Filename = "a.sh" },
        new() { Name = "b", Command = "runScript", Filename = "b.sh" },
    ];

    private readonly Dictionary<string, string> _served = new() { ["a.sh"] = "echo ok-a", ["b.sh"] = "echo ok-b" };
    private readonly List<string> _downloads = new();

    /// <summary>
    /// Records the requested names and returns each served script as base64 UTF-8.
    /// </summary>
    private List<DeviceScriptFileContract> Download(IEnumerable<string> names)
    {
        _downloads.AddRange(names);
        return names.Select(n => new DeviceScriptFileContract { Filename = n, Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(_served[n])) }).ToList();
    }

    /// <summary>
    /// The checksum format used here is the lowercase hex SHA-256 of the script's UTF-8 bytes.
    /// </summary>
    private static DeviceScriptChecksumContract Checksum(string filename, string script) =>
        new() { Filename = filename, Checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script))).ToLowerInvariant() };

    [Fact]
    public async Task RunsOnlyScriptsMatchingTheControllersChecksum()
    {
        var handler = new DeviceClaimsHandler();

        // The b.sh checksum is of "echo other" while "echo ok-b" is served, so only a runs. Its
        // claim holds the script's output "ok-a" and b gets no claim.
        await handler.StartDeviceClaimsUpdateAsync(Claims, [Checksum("a.sh", "echo ok-a"), Checksum("b.sh", "echo other")], Download);

        Assert.Equal("ok-a", handler.DeviceClaimsToken!.Claims["a"]);
        Assert.False(handler.DeviceClaimsToken.Claims.ContainsKey("b"));
    }

    [Fact]
    public async Task DownloadsOnlyScriptsItLacks()
    {
        var handler = new DeviceClaimsHandler();
        await handler.StartDeviceClaimsUpdateAsync(Claims, [Checksum("a.sh", "echo ok-a"), Checksum("b.sh", "echo ok-b")], Download);
        // The first update fetches both scripts, in claim order.
        Assert.Equal(["a.sh", "b.sh"], _downloads);

        // Unchanged checksums: nothing is fetched; a changed one fetches that script again.
        _served["b.sh"] = "echo new-b";
        await handler.StartDeviceClaimsUpdateAsync(Claims, [Checksum("a.sh", "echo ok-a"), Checksum("b.sh", "echo new-b")], Download);

        Assert.Equal(["a.sh", "b.sh", "b.sh"], _downloads);
        // The refetched b.sh now gives the new output.
        Assert.Equal("new-b", handler.DeviceClaimsToken!.Claims["b"]);
    }
}
