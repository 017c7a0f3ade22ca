namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

using System.Text.Json;
using Shared.Utility.Json;

/// <summary>
/// 406 body: the controller does not accept the client's API version.
/// </summary>
public class NotAcceptableRestErrorContract : RestErrorContract
{
    /// <summary>
    /// Never throws: an empty body gives an empty contract, and a body that is not JSON is kept as
    /// the message.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new NotAcceptableRestErrorContract();
        }

        try
        {
            return Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new NotAcceptableRestErrorContract();
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException)
        {
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
