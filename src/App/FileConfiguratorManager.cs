namespace Shared.Client.App;

using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using Shared.Utility.Json;

/// <summary>
/// Credentials configured for sign-in without the UI: a JSON file {"username","password"} in the
/// data folder; none when the file is missing.
/// </summary>
public class FileConfiguratorManager : IConfiguratorManager
{
    private readonly string _path;

    public FileConfiguratorManager(string path)
    {
        _path = path;
    }

    public Credentials? GetCredentials()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        // Read as plain strings: Credentials itself does not deserialize (SecureBytes).
        var values = Serializer.ToObject<Dictionary<string, string>>(File.ReadAllText(_path));
        var password = values.GetValueOrDefault("password", "");
        return new Credentials { Username = values.GetValueOrDefault("username", ""), Password = password, SecurePassword = new SecureBytes(Encoding.UTF8.GetBytes(password)) };
    }
}
