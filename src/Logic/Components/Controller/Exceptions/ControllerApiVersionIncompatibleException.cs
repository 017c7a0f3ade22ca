namespace Shared.Client.Logic.Components.Controller.Exceptions;

using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

/// <summary>
/// HTTP 406 from the controller, with the error parsed from the reply body.
/// </summary>
public class ControllerApiVersionIncompatibleException : ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract error)
        : base(message, innerException)
    {
        Error = error;
    }

    public NotAcceptableRestErrorContract Error { get; }
}
