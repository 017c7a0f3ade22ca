// Stand-in for a gateway's control-channel logic with one client (JSON-RPC, one message per
// text): checks the tokens of login and update-tokens, logs and keeps the sites unreachable-sites
// names, raises the remedy the controller stand-in's data file sets on the user's site ("remedy"),
// and sends its "apps" at login. Written for this project.
namespace Stubs.Gateway;

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public sealed class GatewayControlChannel
{
    // The gateway's error codes, as the client maps them.
    private const int NoSession = 0, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4, ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6, UntrustedClaimsTokenInvalid = 9;

    private readonly RSA _tokenKey = RSA.Create();
    private readonly Func<JsonNode?> _data;
    private readonly string _siteId;
    private readonly Action<string> _sendToClient;
    private readonly Dictionary<string, TaskCompletionSource<JsonObject>> _calls = new();
    private int _lastCallId;
    private JsonObject? _claims;

    // tokenPublicKeyPem verifies the controller's tokens; data gives the controller's data file
    // (null without one); sendToClient takes each message for the client.
    public GatewayControlChannel(string tokenPublicKeyPem, Func<JsonNode?> data, string siteId, Action<string> sendToClient)
    {
        _tokenKey.ImportFromPem(tokenPublicKeyPem);
        _data = data;
        _siteId = siteId;
        _sendToClient = sendToClient;
    }

    // The payload of the claims token the client last logged in or updated with.
    public JsonObject? Claims => _claims;

    // The sites of each unreachable-sites the client sent, in order.
    public List<string> UnreachableSites { get; } = new();

    // A message from the client: a request gets its answer, an answer completes the call it answers.
    public void Receive(string text)
    {
        if (JsonNode.Parse(text) is not JsonObject message)
        {
            return;
        }
        if ((string?)message["method"] is not { } method)
        {
            lock (_calls)
            {
                _calls.Remove((string?)message["id"] ?? "", out var call);
                call?.TrySetResult(message);
            }
            return;
        }
        var id = message["id"]?.DeepClone();
        var (code, error) = Handle(method, message["params"] as JsonObject);
        // unreachable-sites is logged with the sites it names.
        var sites = method == "unreachable-sites" ? $" {message["params"]?["sites"]?.ToJsonString()}" : "";
        Console.Error.WriteLine($"gateway {_siteId}: {method}: {error ?? "ok"}{sites}");
        if (id != null)
        {
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, [code == null ? "result" : "error"] = code == null ? true : new JsonObject { ["code"] = code, ["message"] = error } });
        }
        if (code == null && method is "login" or "update-tokens")
        {
            RaiseRemedy(method == "login");
        }
    }

    // Calls the client; completes with its answer (result or error).
    public Task<JsonObject> CallAsync(string method, JsonNode? parameters)
    {
        var call = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = $"gw-{Interlocked.Increment(ref _lastCallId)}";
        lock (_calls)
        {
            _calls[id] = call;
        }
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        return call.Task;
    }

    private void Send(JsonObject message) => _sendToClient(message.ToJsonString());

    private (int?, string?) Handle(string method, JsonObject? parameters)
    {
        switch (method)
        {
            case "login":
            case "update-tokens":
                if (method == "update-tokens" && _claims == null)
                {
                    return (NoSession, "No session");
                }
                var login = method == "login";
                JsonObject? claims = null, entitlement = null;
                if ((login || parameters?["claimsToken"] != null) && (claims = Read(parameters?["claimsToken"], out var expired)) == null)
                {
                    return expired ? (ClaimsTokenExpired, "Claims token expired") : (ClaimsTokenInvalid, "Claims token invalid");
                }
                if ((login || parameters?["entitlementToken"] != null) && ((entitlement = Read(parameters?["entitlementToken"], out expired)) == null || (string?)entitlement["name"] != _siteId))
                {
                    return expired ? (EntitlementTokenExpired, "Entitlement token expired") : (EntitlementTokenInvalid, "Entitlement token invalid");
                }
                if ((login || parameters?["untrustedClaimsToken"] != null) && Payload(parameters?["untrustedClaimsToken"]) == null)
                {
                    return (UntrustedClaimsTokenInvalid, "Device claims invalid");
                }
                _claims = claims ?? _claims;
                return (null, null);
            case "unreachable-sites":
                if (_claims == null)
                {
                    return (NoSession, "No session");
                }
                UnreachableSites.Add(parameters?["sites"]?.ToJsonString() ?? "");
                return (null, null);
            default:
                return (-32601, $"Method '{method}' not found");
        }
    }

    // The payload of a token the controller signed (RS256), null when it is not one or expired.
    private JsonObject? Read(JsonNode? token, out bool expired)
    {
        expired = false;
        var parts = (token as JsonValue)?.TryGetValue<string>(out var jwt) == true ? jwt.Split('.') : [];
        var payload = Payload(token);
        try
        {
            if (payload == null || !_tokenKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
        expired = (long?)payload["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return expired ? null : payload;
    }

    // The payload of a three-part token, signed or not; null when malformed.
    private static JsonObject? Payload(JsonNode? token)
    {
        var parts = (token as JsonValue)?.TryGetValue<string>(out var jwt) == true ? jwt.Split('.') : [];
        try
        {
            return parts.Length == 3 ? JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // The site's "remedy" (a kind, or a list of kinds the user answers one of) is raised until the
    // claims token carries the claim it asks for (the kind); a message is shown at login only.
    private void RaiseRemedy(bool login)
    {
        var data = _data();
        var user = data?["users"]?.AsArray().FirstOrDefault(u => (string?)u?["username"] == (string?)_claims!["username"]);
        var site = user?["sites"]?.AsArray().FirstOrDefault(s => (string?)s?["name"] == _siteId);
        if (login && site?["apps"] is JsonObject apps)
        {
            _ = CallAsync("app-update", new JsonObject { ["apps"] = apps.DeepClone() });
        }
        var kinds = site?["remedy"] switch
        {
            JsonArray list => list.Select(kind => (string)kind!).ToList(),
            JsonValue kind => [(string)kind!],
            _ => new List<string>(),
        };
        var claims = _claims!["claims"]?.AsArray().Select(claim => (string?)claim).ToList() ?? [];
        if (kinds.Count == 0 || kinds.Any(claims.Contains) || (kinds is ["display-message"] && !login))
        {
            return;
        }
        var provider = data?["providers"]?[0];
        var actions = kinds.Select(kind => new JsonObject
        {
            ["type"] = kind,
            ["message"] = $"{site!["name"]}: {kind}",
            ["claimSuffix"] = kind,
            ["providerId"] = (string?)provider?["id"],
            ["actionIdentifier"] = $"{_siteId}-{kind}",
            ["name"] = (string?)provider?["name"],
        }).ToList();
        var (method, parameters) = actions.Count == 1
            ? (kinds[0], actions[0])
            : ("remedy-actions-one-of", new JsonObject { ["groupId"] = _siteId, ["displayName"] = (string?)site!["name"], ["actions"] = new JsonArray([.. actions]) });
        CallAsync(method, parameters).ContinueWith(answer => Console.Error.WriteLine($"gateway {_siteId}: {method} answered {answer.Result.ToJsonString()}"));
    }
}
