/*
 * Pairs a token renewal's id with the time left, both stored as given.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal
{
    public TokenRenewal(string id, int timeLeft)
    {
        Id = id;
        TimeLeft = timeLeft;
    }

    public string Id { get; }
    public int TimeLeft { get; }
}
