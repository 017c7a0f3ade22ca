/*
 * A token revocation notice: the token id, the stated reason and the time left, all read-only.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation
{
    public TokenRevocation(string id, string reason, int timeLeft)
    {
        Id = id;
        Reason = reason;
        TimeLeft = timeLeft;
    }

    public string Id { get; }
    public string Reason { get; }
    public int TimeLeft { get; }
}
