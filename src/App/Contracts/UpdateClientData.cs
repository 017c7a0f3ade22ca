namespace Shared.Client.App.Contracts;

/// <summary>
/// Client update progress as shown to the UI (AppSettings.UpdateClientData).
/// </summary>
public class UpdateClientData
{
    public bool IsClientUpdating { get; set; }
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
}
