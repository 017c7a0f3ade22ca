namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Which certificate must be renewed even if a stored one exists.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert,
}
