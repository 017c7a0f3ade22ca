namespace Shared.Client.Logic.Components.Websocket.Contracts;

using System.Text.Json;

// Envelope of a message on a websocket link: method name and its parameters.
public class WebsocketMessageContract
{
    public string Method { get; set; } = "";
    public JsonElement? Params { get; set; }
}
