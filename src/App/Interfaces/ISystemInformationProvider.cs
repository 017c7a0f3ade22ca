namespace Shared.Client.App.Interfaces;

using Shared.Client.Logic.Components.Controller.Contracts;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
