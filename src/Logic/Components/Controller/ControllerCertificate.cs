namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Types;

public static class ControllerCertificate
{
    /// <summary>
    /// Name under which the VPN client certificate of a user is kept in secure storage: one per
    /// controller host and distinguished name.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Host}/{distinguishedName}";
    }
}
