/*
 * Fetches CA certificates as strings: the one for a given controller URL, and the next one.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Logic.Components.Controller.Types;

public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);

    string GetNextCaCertificate();
}
