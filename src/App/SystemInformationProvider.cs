namespace Shared.Client.App;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// This device's information, and the web UI's locale, OS, device id and browser once it sent them.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public DeviceInfo DeviceInfo { get; } = new();
    public string? Locale { get; private set; }
    public string? Os { get; private set; }
    public string? DeviceId { get; private set; }
    public object? Browser { get; private set; }

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Locale = locale;
        Os = os;
        DeviceId = deviceId;
        Browser = browser;
    }
}
