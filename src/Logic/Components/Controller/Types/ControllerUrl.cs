/*
 * Wraps a controller Uri. The string constructor parses through new Uri, so a malformed or
 * relative address throws there.
 */
namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Address of a controller.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url)
    {
        Url = url;
    }

    public ControllerUrl(string url)
        : this(new Uri(url))
    {
    }

    public Uri Url { get; }

    public override string ToString() => Url.ToString();
}
