namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// What a contract logic answers the UI: success, or the reason it was refused.
/// </summary>
public class ContractResult
{
    public static readonly ContractResult Ok = new();

    public bool Success => Error == null;
    public string? Error { get; init; }

    public static ContractResult Fail(string error) => new() { Error = error };
}
