namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A bidirectional channel of text messages.
/// </summary>
public interface ITextMessageCommunication
{
    Task<string> ReadMessageAsync();
    void SendMessage(string message);
    Task SendMessageAsync(string message);
}
