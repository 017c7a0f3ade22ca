namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A collective failover was approved; the running operation stops so the failover can take place.
/// </summary>
public class CollectiveFailoverPendingException : Exception
{
    public CollectiveFailoverPendingException()
        : base("A collective failover is pending.")
    {
    }
}
