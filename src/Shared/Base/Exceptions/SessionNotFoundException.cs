/*
 * Signals a session that was not found; the message is always the same fixed text.
 */
namespace Shared.Base.Exceptions;

public class SessionNotFoundException : Exception
{
    public SessionNotFoundException() : base("Session not found.")
    {
    }
}
