namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Error body of a rejected controller request.
/// </summary>
public class RestErrorContract
{
    public string? Message { get; set; }
}
