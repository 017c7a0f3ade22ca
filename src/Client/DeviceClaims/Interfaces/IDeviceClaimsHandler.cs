namespace Shared.Client.DeviceClaims.Interfaces;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

public interface IDeviceClaimsHandler
{
    DeviceClaimsToken? DeviceClaimsToken { get; }

    void CleanUp();

    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
}
