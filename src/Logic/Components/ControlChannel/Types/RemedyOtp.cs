/*
 * OTP remedy: prompt message, RemedyProperties sent back with the code, action identifier and
 * optional group. HandleOtpAsync fetches a seed for its provider id before prompting.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.UserAction.Types;

public class RemedyOtp
{
    public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }
    public RemedyProperties RemedyProperties { get; }
    public string ActionIdentifier { get; }
    public string? GroupId { get; }
}
