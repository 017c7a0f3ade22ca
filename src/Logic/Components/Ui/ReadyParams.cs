/*
 * Ready options: an auto-login flag and an optional stored-settings blob.
 */
namespace Shared.Client.Logic.Components.Ui;

public class ReadyParams
{
    public bool AutoLogin { get; set; }
    public string? StoredSettingsBlob { get; set; }
}
