namespace Shared.Utility.Version;

using System.Reflection;

public class ApplicationVersion
{
    public ApplicationVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }

    /// <summary>The entry (program) assembly's version, or null when there is no entry assembly.</summary>
    public static ApplicationVersion? Current()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
        {
            return null;
        }
        // The informational version is the project's <Version>, minus any "+commit" suffix.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString() ?? "";
        return new ApplicationVersion(version);
    }

    public override string ToString() => Version;
}
