/*
 * Wraps downloaded device script files in a Data list that is empty by default.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = new();
}
