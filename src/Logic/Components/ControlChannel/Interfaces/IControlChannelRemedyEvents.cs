namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Receives what the gateway sends over the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage message);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    Task HandleReasonAsync(RemedyReason reason);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    void HandleAppUpdate(AppsContract apps);

    /// <summary>
    /// Throws NotImplementedException when the client cannot collect logs.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
