namespace Shared.Client.Logic.Components.Setup;

public class Setup
{
    /// <summary>
    /// Moves the stored profiles of a collective from its current CA fingerprint to the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string existingCaFingerprint, string nextCaFingerprint) => throw new NotImplementedException();
}
