namespace Client.Tests.Controller;

/// <summary>
/// A temporary folder, removed with everything in it on Dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(Path, true);
}
