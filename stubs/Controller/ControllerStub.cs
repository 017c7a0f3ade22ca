// Stands in for the controller: its REST API over HTTPS on loopback, users and sites from a data
// file (see README), signed claims and entitlement tokens, VPN certificates signed by its CA.
namespace Stubs.Controller;

using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;

public sealed class ControllerStub : IDisposable
{
    private const int LicenseStatus = 402;
    private readonly object _lock = new();
    private readonly string _dataFile;
    private readonly string _stateDir;
    private readonly int _minApiVersion;
    private readonly bool _servesNextCa;
    private readonly ControllerAuthority _authority;
    private readonly X509Certificate2 _ca;
    private readonly RSA _tokenKey;
    private readonly WebApplication _app;
    private readonly HashSet<string> _seats = new();
    private readonly Dictionary<string, string> _onBoardingCookies = new();
    private readonly Dictionary<string, string> _radiusStates = new();
    // FIDO2 challenges issued (to their user) and the public key each user registered.
    private readonly Dictionary<string, string> _fido2Challenges = new();
    private readonly Dictionary<string, string> _fido2Keys = new();
    private readonly string _updateUrl;

    private ControllerStub(string dataFile, string stateDir, int port, int minApiVersion, bool serveNextCa)
    {
        _dataFile = dataFile;
        _stateDir = stateDir;
        _minApiVersion = minApiVersion;
        _servesNextCa = serveNextCa;
        _authority = new ControllerAuthority(stateDir);
        _ca = serveNextCa ? _authority.NextCa : _authority.Ca;
        // Tokens keep their key across a CA change, so sessions signed in before it stay valid.
        _tokenKey = _authority.Ca.GetRSAPrivateKey()!;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var serverCertificate = ControllerAuthority.IssueServerCertificate(_ca);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate));
            // Plain HTTP on a free port serves only the offered client update (its checksum is in the offer).
            kestrel.Listen(IPAddress.Loopback, 0);
        });
        _app = builder.Build();
        _app.Run(HandleAsync);
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = $"https://localhost:{new Uri(_app.Urls.First(u => u.StartsWith("https"))).Port}/";
        _updateUrl = $"http://127.0.0.1:{new Uri(_app.Urls.First(u => u.StartsWith("http:"))).Port}/updates/";
    }

    /// <summary>
    /// Starts the stand-in on 127.0.0.1 (port 0 picks a free one). Requests whose API version is
    /// below minApiVersion get 406; serveNextCa makes it present its next CA, as after a CA change.
    /// </summary>
    public static ControllerStub Start(string dataFile, string stateDir, int port = 0, int minApiVersion = 1, bool serveNextCa = false) =>
        new(dataFile, stateDir, port, minApiVersion, serveNextCa);

    /// <summary>The controller URL of a profile, e.g. https://localhost:47200/.</summary>
    public string BaseUrl { get; }

    public string CaPem => _ca.ExportCertificatePem();

    /// <summary>SHA-256 of the CA certificate, lowercase hex: the profile's CA fingerprint.</summary>
    public string CaFingerprint => Convert.ToHexStringLower(SHA256.HashData(_ca.RawData));

    public string NextCaFingerprint => Convert.ToHexStringLower(SHA256.HashData(_authority.NextCa.RawData));

    /// <summary>PEM public key that verifies the claims and entitlement tokens.</summary>
    public string TokenPublicKeyPem => _tokenKey.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// The payload of a token this stand-in signed, or null when the signature does not verify,
    /// it is malformed or expired.
    /// </summary>
    public JsonObject? ReadToken(string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }
        try
        {
            if (!_tokenKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!.AsObject();
            return (long)payload["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private string Sign(JsonObject payload)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        payload["tokenId"] = Guid.NewGuid().ToString();
        payload["iat"] = now;
        payload["exp"] = now + 3600;
        var signed = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8) + "." +
                     Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return signed + "." + Base64Url.EncodeToString(
            _tokenKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value ?? "/";
        var claims = ReadBearer(request.Headers.Authorization.ToString());
        (int Status, object? Body) reply;

        if (!request.IsHttps || path.StartsWith("/updates/"))
        {
            await ServeUpdateAsync(context, path);
            return;
        }

        var version = Regex.Match(request.Headers.Accept.ToString(), @"version=(\d+)");
        if (version.Success && int.Parse(version.Groups[1].Value) < _minApiVersion)
        {
            reply = (406, new { message = $"API version {version.Groups[1].Value} is not supported; the minimum is {_minApiVersion}." });
        }
        else if (path.StartsWith("/logs/") && request.Method == "POST" && claims != null)
        {
            var directory = Directory.CreateDirectory(Path.Combine(_stateDir, "logs"));
            await using (var file = File.Create(Path.Combine(directory.FullName, Path.GetFileName(path) + ".zip")))
            {
                await request.Body.CopyToAsync(file);
            }
            reply = (200, new { });
        }
        else if (request.Method == "GET" && path.StartsWith("/saml/"))
        {
            // The identity provider's sign-in page that the session's SAML link opens in the browser.
            context.Response.ContentType = "text/html";
            await context.Response.WriteAsync("""<form method="post" action="/saml/login"><input name="username"><input name="password" type="password"><button>Sign in</button></form>""");
            return;
        }
        else
        {
            var body = request.HasFormContentType
                ? new JsonObject((await request.ReadFormAsync()).Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value.ToString())))
                : request.ContentLength > 0 ? (await JsonNode.ParseAsync(request.Body))?.AsObject() : null;
            var data = JsonNode.Parse(await File.ReadAllTextAsync(_dataFile))!;
            lock (_lock)
            {
                reply = Handle(request.Method, path, request.Query, body ?? new JsonObject(), claims, data,
                    context.Connection.RemoteIpAddress?.ToString());
            }
        }

        context.Response.StatusCode = reply.Status;
        if (reply.Body is Uri location)
        {
            context.Response.Headers.Location = location.ToString();
        }
        else if (reply.Body != null)
        {
            await context.Response.WriteAsJsonAsync(reply.Body);
        }
    }

    private (int, object?) Handle(string method, string path, IQueryCollection query, JsonObject body, JsonObject? claims,
        JsonNode data, string? clientIp)
    {
        var user = claims == null ? null : FindUser(data, (string?)claims["username"]);
        switch (method, path)
        {
            case ("GET", "/certificate-authority/ca/"):
                return (200, new { certificate = CaPem });
            case ("GET", _) when path.StartsWith("/identity-providers/"):
                var key = path.StartsWith("/identity-providers/by-id/") ? "id" : "name";
                var provider = data["providers"]!.AsArray().FirstOrDefault(p => (string?)p![key] == path.Split('/').Last());
                return provider == null ? (404, new { message = "No such identity provider." }) : (200, provider);
            case ("POST", "/authentication/"):
                return Authenticate(data, body, clientIp, false);
            case ("POST", "/authentication/on-boarding/otp/"):
                return Authenticate(data, body, clientIp, true);
            case ("POST", "/saml/login"):
                var samlUser = CheckLogin(data, new JsonObject { ["username"] = (string?)body["username"], ["password"] = (string?)body["password"] });
                return samlUser == null
                    ? (401, new { message = "Invalid username or password." })
                    : (302, new Uri($"{BaseUrl}saml/answer?samlResponse={Sign(new JsonObject { ["samlUser"] = (string?)samlUser["username"] })}"));
            case ("POST", "/authentication/on-boarding/otp/initialize/"):
                var loginUser = CheckLogin(data, body);
                return loginUser == null ? (401, new { message = "Invalid username or password.", failureType = "Login" }) : (200, Seed(loginUser));
        }

        if (user == null)
        {
            return (401, new { message = "The claims token is missing, invalid or expired." });
        }
        switch (method, path)
        {
            case ("GET", "/authentication/refresh-token"):
                return (200, new { claimsToken = ClaimsToken(user, claims!, null) });
            case (_, "/authentication/otp/initialize/"):
                return (200, Seed(user));
            case ("POST", "/authentication/otp/"):
                // A reason comes as an OTP without a provider: any text is accepted.
                return ((string?)body["providerId"] == Guid.Empty.ToString() ? !string.IsNullOrEmpty((string?)body["otp"]) : CheckOtp(user, (string?)body["otp"], (string?)body["state"]))
                    ? (200, new { claimsToken = ClaimsToken(user, claims!, (string?)body["claimSuffix"]) })
                    : (401, new { message = "The one-time password is not valid." });
            case ("POST", "/authentication/enter-password"):
                // The user's password, SAML response or signed data, as at sign-in.
                body["username"] = (string?)user["username"];
                return CheckLogin(data, body) == user
                    ? (200, new { claimsToken = ClaimsToken(user, claims!, (string?)body["claimSuffix"]) })
                    : (401, new { message = "The password is not valid." });
            case ("POST", "/authentication/logout/"):
                _seats.Remove((string)user["username"]!);
                return (200, new { });
            case ("GET", "/authorization/"):
                return Authorize(data, user, claims!);
            case ("POST", "/certificate-authority/csr/client/"):
                return (200, new { certificate = ControllerAuthority.SignClientKey(_ca, (string)body["publicKey"]!, (string)claims!["distinguishedName"]!) });
            case ("GET", "/certificate-authority/ca/next"):
                return _servesNextCa ? (404, new { message = "No next CA." }) : (200, new { certificate = _authority.NextCa.ExportCertificatePem() });
            case ("GET", "/device-scripts/download"):
                // The stand-in has no device scripts, so none of the names asked for is found.
                return (200, new { data = Array.Empty<object>() });
        }
        return (404, new { message = $"No route for {method} {path}." });
    }

    /// <summary>
    /// Sign-in with a login contract: 404 for an unknown provider, 401 for a wrong password, 412
    /// when on-boarding needs an OTP (no valid cookie yet). On the on-boarding path the OTP is
    /// checked and a new on-boarding cookie is issued.
    /// </summary>
    private (int, object?) Authenticate(JsonNode data, JsonObject body, string? clientIp, bool onBoarding)
    {
        if (!data["providers"]!.AsArray().Any(p => (string?)p!["name"] == (string?)body["providerName"]))
        {
            return (404, new { message = "No such identity provider." });
        }
        var user = CheckLogin(data, body);
        if (user == null)
        {
            return (401, new { message = "Invalid username or password.", failureType = "Login" });
        }

        var username = (string)user["username"]!;
        string? cookie = null;
        if (onBoarding)
        {
            if (!CheckOtp(user, (string?)body["otp"]?["otp"], (string?)body["otp"]?["state"]))
            {
                return (401, new { message = "The one-time password is not valid.", failureType = "Otp" });
            }
            cookie = Guid.NewGuid().ToString("N");
            _onBoardingCookies[cookie] = username;
        }
        else if ((bool?)user["otp"]?["required"] == true &&
                 !(_onBoardingCookies.TryGetValue((string?)body["onBoardingCookie"] ?? "", out var owner) && owner == username))
        {
            return (412, new
            {
                message = "This device must be on-boarded with a one-time password.",
                otpRequired = true,
                otpMessage = (string?)user["otp"]!["message"] ?? "Enter your one-time password.",
                username,
            });
        }

        var claims = new JsonObject
        {
            ["username"] = username,
            ["distinguishedName"] = $"CN={username}",
            ["deviceId"] = (string?)body["deviceInfo"]?["id"],
            ["clientIp"] = clientIp,
            ["claims"] = new JsonArray(),
        };
        Console.Error.WriteLine($"controller: {username} signed in from {clientIp}");
        return (200, new
        {
            claimsToken = ClaimsToken(user, claims, null),
            onBoardingCookie = cookie,
            inactivityTimeoutMinutes = (int?)data["inactivityTimeoutMinutes"],
            networkInactivityTimeoutEnabled = (bool?)data["networkInactivityTimeoutEnabled"] ?? false,
        });
    }

    /// <summary>
    /// A new claims token for user with the claims of the old one, plus claimSuffix when given.
    /// </summary>
    private string ClaimsToken(JsonNode user, JsonObject claims, string? claimSuffix)
    {
        var payload = claims.DeepClone().AsObject();
        payload["username"] = (string)user["username"]!;
        if (claimSuffix != null)
        {
            payload["claims"]!.AsArray().Add(claimSuffix);
        }
        return Sign(payload);
    }

    /// <summary>
    /// One entitlement token per site of the user, once a licence seat is free (or already held).
    /// </summary>
    private (int, object?) Authorize(JsonNode data, JsonNode user, JsonObject claims)
    {
        var username = (string)user["username"]!;
        if (!_seats.Contains(username) && _seats.Count >= ((int?)data["userLimit"] ?? int.MaxValue))
        {
            return (LicenseStatus, new { message = "The user licence limit of the controller is reached." });
        }
        _seats.Add(username);

        var userIndex = data["users"]!.AsArray().IndexOf(user);
        var sites = user["sites"]?.AsArray() ?? new JsonArray();
        var tokens = sites.Select((site, siteIndex) => Sign(new JsonObject
        {
            ["claimsTokenId"] = (string?)claims["tokenId"],
            ["username"] = username,
            ["id"] = (string?)site!["id"] ?? (string?)site["name"],
            ["name"] = (string?)site["name"],
            ["allocatedIpv4"] = $"100.64.{siteIndex}.{userIndex + 10}",
            ["allocatedIpv6"] = $"fd00:0:0:{siteIndex:x}::{userIndex + 10:x}",
            ["gateways"] = site["gateways"]?.DeepClone() ?? new JsonArray(),
            ["routes"] = site["routes"]?.DeepClone(),
            ["excludedRoutes"] = site["excludedRoutes"]?.DeepClone(),
            ["spaKey"] = (string?)site["spaKey"],
            ["entitlementBasedRouting"] = (bool?)site["entitlementBasedRouting"] ?? false,
            ["connectionBrokers"] = new JsonArray(),
        })).ToList();
        return (200, new
        {
            entitlementTokens = tokens,
            siteEntitlements = sites.Select(site => new { siteName = (string?)site!["name"], entitlements = site["entitlements"] ?? new JsonArray() }),
            messageOfTheDay = (string?)user["motd"],
            clientSettings = data["clientUpdate"] is { } update
                ? new { clientUpdateUrl = $"{_updateUrl}{Path.GetFileName((string)update["file"]!)}#sha256={UpdateSha256(update)}", forceClientUpdate = (bool?)update["force"] ?? false }
                : null,
            profileSettings = data["profileSettings"],
        });
    }

    private string UpdateFile(JsonNode update) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dataFile))!, (string)update["file"]!);

    private string UpdateSha256(JsonNode update) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(UpdateFile(update))));

    /// <summary>
    /// GET or HEAD of the data file's "clientUpdate" installer by its name, with its checksum as ETag; 404 otherwise.
    /// </summary>
    private async Task ServeUpdateAsync(HttpContext context, string path)
    {
        var update = JsonNode.Parse(await File.ReadAllTextAsync(_dataFile))!["clientUpdate"];
        if (update == null || path != "/updates/" + Path.GetFileName((string)update["file"]!) || context.Request.Method is not ("GET" or "HEAD"))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.Headers.ETag = $"\"{UpdateSha256(update)}\"";
        context.Response.ContentType = "application/octet-stream";
        if (context.Request.Method == "GET")
        {
            await context.Response.SendFileAsync(UpdateFile(update));
        }
    }

    /// <summary>
    /// The OTP seed of the user's "otp" kind; without one the user counts as already set up.
    /// </summary>
    private object Seed(JsonNode user)
    {
        var otp = user["otp"];
        switch ((string?)otp?["type"])
        {
            case "Secret":
                var secret = (string?)otp!["secret"] ?? "";
                return new { type = "Secret", secret, barcode = "", otpAuthUrl = $"otpauth://totp/{(string?)user["username"]}?secret={secret}", inputType = "numeric" };
            case "RadiusChallenge":
                var state = Guid.NewGuid().ToString("N");
                _radiusStates[state] = (string)user["username"]!;
                return new { type = "RadiusChallenge", responseMessage = (string?)otp!["message"] ?? "Enter the code.", state, timeout = 60, inputType = "numeric" };
            case "Push":
                return new { type = "Push", sendPassword = true, timeout = 30 };
            case "Fido2":
                var challenge = Guid.NewGuid().ToString("N");
                _fido2Challenges[challenge] = (string)user["username"]!;
                return new { type = "Fido2", challenge, isRegistrationFlow = !_fido2Keys.ContainsKey((string)user["username"]!) };
            default:
                return new { inputType = "numeric" };
        }
    }

    /// <summary>
    /// Push answers carry the password; a RADIUS answer must name a challenge issued to the user;
    /// every other kind is checked against the user's code.
    /// </summary>
    private bool CheckOtp(JsonNode user, string? value, string? state)
    {
        var otp = user["otp"];
        if (otp == null || value == null)
        {
            return false;
        }
        switch ((string?)otp["type"])
        {
            case "Push":
                return value == (string?)user["password"];
            case "Fido2":
                return CheckFido2((string)user["username"]!, value);
            case "RadiusChallenge":
                if (state == null || !_radiusStates.Remove(state, out var owner) || owner != (string?)user["username"])
                {
                    return false;
                }
                break;
        }
        return value == (string?)otp["code"];
    }

    /// <summary>
    /// A FIDO2 answer (challenge, signature, publicKey when registering) must sign a challenge
    /// issued to the user with the key the user registered; the first answer registers its key.
    /// </summary>
    private bool CheckFido2(string username, string value)
    {
        var answer = value.StartsWith('{') ? JsonNode.Parse(value)! : new JsonObject();
        var challenge = (string?)answer["challenge"] ?? "";
        var publicKey = _fido2Keys.GetValueOrDefault(username) ?? (string?)answer["publicKey"];
        if (!_fido2Challenges.Remove(challenge, out var owner) || owner != username || publicKey == null)
        {
            return false;
        }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        if (!key.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String((string?)answer["signature"] ?? ""), HashAlgorithmName.SHA256))
        {
            return false;
        }
        _fido2Keys[username] = publicKey;
        return true;
    }

    /// <summary>
    /// The user of a login contract: by username and password; by a SAML response, which this
    /// stand-in issues itself as the identity provider (POST /saml/login); or by signed data whose
    /// certificate this stand-in's CA issued (CN = username) and whose signature verifies.
    /// </summary>
    private JsonNode? CheckLogin(JsonNode data, JsonObject body)
    {
        if (body["samlResponse"] is { } samlResponse)
        {
            // The answer URL the browser was sent to, as the client hands it on, or the response itself.
            var answer = (string)samlResponse!;
            var token = Uri.TryCreate(answer, UriKind.Absolute, out var url) ? QueryHelpers.ParseQuery(url.Query)["samlResponse"].ToString() : answer;
            return FindUser(data, (string?)ReadToken(token)?["samlUser"]);
        }
        if (body["signedData"] is JsonObject signedData)
        {
            using var certificate = X509Certificate2.CreateFromPem((string)signedData["certificate"]!);
            using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
            chain.ChainPolicy.CustomTrustStore.Add(_ca);
            using var key = certificate.GetRSAPublicKey()!;
            return chain.Build(certificate) && key.VerifyData(Encoding.UTF8.GetBytes((string)signedData["data"]!),
                Convert.FromBase64String((string)signedData["signature"]!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? FindUser(data, certificate.GetNameInfo(X509NameType.SimpleName, false))
                : null;
        }
        var user = FindUser(data, (string?)body["username"]);
        return user != null && (string?)user["password"] == (string?)body["password"] ? user : null;
    }

    private static JsonNode? FindUser(JsonNode data, string? username) =>
        data["users"]!.AsArray().FirstOrDefault(user => (string?)user!["username"] == username);

    /// <summary>
    /// The verified claims token of "Bearer base64(json {claimsToken, ...})".
    /// </summary>
    private JsonObject? ReadBearer(string authorization)
    {
        if (!authorization.StartsWith("Bearer "))
        {
            return null;
        }
        try
        {
            return ReadToken((string?)JsonNode.Parse(Convert.FromBase64String(authorization[7..]))?["claimsToken"]);
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
        _tokenKey.Dispose();
        _authority.Dispose();
    }
}
