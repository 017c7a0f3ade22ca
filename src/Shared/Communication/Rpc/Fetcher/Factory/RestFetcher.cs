/*
 * Sends JSON requests to one base URL and maps replies to objects or to typed exceptions. One
 * HttpClient is reused until the sourceIp callback returns an address different from the one the
 * client was bound to. The client is then disposed and rebuilt with a ConnectCallback that binds
 * new sockets to the new address. The certificate callback records why a certificate was rejected,
 * and Send turns the resulting transport error into CertificateInvalidException. Timeouts come
 * from a CancellationTokenSource for each request, because the client's own Timeout is infinite.
 */
namespace Shared.Communication.Rpc.Fetcher.Factory;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

/// <summary>
/// JSON over HTTPS to one server. Trusts only the CA certificate given (any server when none is
/// given, for fetching the CA itself) and binds to the source address sourceIp returns; a change
/// of that address opens new connections.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly Uri _baseUrl;
    private readonly X509Certificate2? _ca;
    private readonly Func<string?> _sourceIp;
    private readonly int _timeoutSeconds;
    private readonly int _apiVersion;
    private HttpClient? _client;
    /// <summary>
    /// Address the current _client binds to; each request compares it with a fresh sourceIp result.
    /// </summary>
    private string? _boundIp;
    /// <summary>
    /// Set by the validation callback and read in Send's catch to tell a certificate rejection from
    /// other transport errors; it is cleared once reported.
    /// </summary>
    private bool _certificateRejected;
    /// <summary>
    /// True when no chain to the CA could be built, as opposed to a host name mismatch; passed on
    /// to CertificateInvalidException.
    /// </summary>
    private bool _invalidCa;

    public RestFetcher(Uri baseUrl, string? caCertificate, Func<string?> sourceIp, int timeoutSeconds, int apiVersion)
    {
        _baseUrl = baseUrl;
        // The PEM text is parsed once here; a null caCertificate leaves _ca null, and then the
        // validation callback accepts every certificate.
        _ca = caCertificate == null ? null : X509Certificate2.CreateFromPem(caCertificate);
        _sourceIp = sourceIp;
        _timeoutSeconds = timeoutSeconds;
        _apiVersion = apiVersion;
    }

    /// <summary>
    /// Any reply proves the connection and the server certificate; its status does not matter.
    /// </summary>
    public void Connect() => Send(new HttpRequestMessage(HttpMethod.Head, _baseUrl), 0).Dispose();

    public void ResetConnection()
    {
        // Disposing the client also disposes its handler and pooled connections; the next request
        // builds a new client.
        _client?.Dispose();
        _client = null;
    }

    public void Dispose() => ResetConnection();

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
    {
        var request = CreateRequest(location, header);
        if (data != null)
        {
            request.Content = new StringContent(data.ToJson(), Encoding.UTF8, "application/json");
        }

        // Send throws only on transport failure; HTTP error statuses come back as a response, and
        // ReadOrThrow turns them into exceptions.
        using var response = Send(request, extraTimeout);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var body = ReadOrThrow(response, reader.ReadToEnd());
        try
        {
            // An empty or whitespace body yields new TOut(), which is why TOut needs a
            // parameterless constructor.
            return string.IsNullOrWhiteSpace(body) ? new TOut() : Serializer.ToObject<TOut>(body);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
    {
        // A location starting with '/' has no method prefix, so "/logs" becomes "POST:/logs", the
        // form CreateRequest expects.
        var request = CreateRequest(location.StartsWith('/') ? "POST:" + location : location, header);
        await using var file = File.OpenRead(filePath);
        request.Content = new StreamContent(file);
        // Send blocks, so it runs on the thread pool to keep the awaiting caller free.
        using var response = await Task.Run(() => Send(request, 0)).ConfigureAwait(false);
        ReadOrThrow(response, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    private HttpRequestMessage CreateRequest(string location, AuthorizationHeader? header)
    {
        // Location has the form "METHOD:path": "GET:/api/sites" gives GET and "/api/sites",
        // resolved against _baseUrl. Splitting at the first colon keeps later colons in the path;
        // with no colon, IndexOf gives -1 and the slice throws.
        var split = location.IndexOf(':');
        var request = new HttpRequestMessage(new HttpMethod(location[..split]), new Uri(_baseUrl, location[(split + 1)..]));
        request.Headers.TryAddWithoutValidation("Accept", $"application/json; version={_apiVersion}");
        if (header != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }
        return request;
    }

    private HttpResponseMessage Send(HttpRequestMessage request, int extraTimeout)
    {
        // Total time allowed is the base timeout plus extraTimeout; for example, 10 + 5 gives 15
        // seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds + extraTimeout));
        try
        {
            return GetClient().Send(request, timeout.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or AuthenticationException)
        {
            // The callback refused the certificate, so that is reported instead of the generic
            // error, and the flag is reset so that later failures are not misreported.
            if (_certificateRejected)
            {
                _certificateRejected = false;
                throw new CertificateInvalidException(_invalidCa);
            }
            // Only the timeout token is passed to Send, so a cancellation here always means the
            // request timed out.
            throw new IOException(e is OperationCanceledException ? $"Connection to '{_baseUrl.Host}' timed out." : e.Message, e);
        }
    }

    private static string ReadOrThrow(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return body;
        }

        // The message comes from a string "message" field in a JSON body, or else from the status,
        // as in "503 Service Unavailable".
        string? message = null;
        try
        {
            // A body that is not JSON, or whose "message" is not a string, leaves message null
            // through the empty catch below.
            message = JsonNode.Parse(body)?["message"]?.GetValue<string>();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
        }
        message ??= $"{(int)response.StatusCode} {response.ReasonPhrase}";

        // Redirects are not followed, so a 303 also reaches this switch; an unlisted status such
        // as 403 becomes a plain HttpException that carries the code.
        throw (int)response.StatusCode switch
        {
            303 => new HttpSeeOtherException(message, body),
            401 => new HttpUnauthorizedException(message, body),
            402 => new HttpLicenseException(message, body),
            404 => new HttpNotFoundException(message, body),
            405 => new HttpNotAllowedException(message, body),
            406 => new HttpNotAcceptableException(message, body),
            412 => new HttpPreconditionFailedException(message, body),
            500 => new HttpInternalServerError(message, body),
            var status => new HttpException(status, message, body),
        };
    }

    private HttpClient GetClient()
    {
        // Locks on the CA certificate when there is one, or else on the base URL, so that callers
        // do not rebuild the client at the same time.
        lock (_ca ?? (object)_baseUrl)
        {
            return GetOrCreateClient();
        }
    }

    private HttpClient GetOrCreateClient()
    {
        // Read on every request, so a changed address takes effect on the next request.
        var sourceIp = _sourceIp();
        if (_client != null && sourceIp == _boundIp)
        {
            return _client;
        }

        ResetConnection();
        _boundIp = sourceIp;
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate },
            ConnectCallback = async (context, token) =>
            {
                // Captures the address current when the client was built, so every connection of
                // this client binds to it; null lets the OS choose.
                var address = sourceIp == null ? null : IPAddress.Parse(sourceIp);
                var socket = address == null
                    ? new Socket(SocketType.Stream, ProtocolType.Tcp)
                    : new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    if (address != null)
                    {
                        // Port 0 lets the OS pick the local port.
                        socket.Bind(new IPEndPoint(address, 0));
                    }
                    await socket.ConnectAsync(context.DnsEndPoint, token).ConfigureAwait(false);
                    return new NetworkStream(socket, true);
                }
                catch
                {
                    // Releases the socket when binding or connecting fails or is cancelled.
                    socket.Dispose();
                    throw;
                }
            },
        };
        // An infinite Timeout leaves timing to the token in Send, which can grant extra time per
        // request.
        return _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? _, SslPolicyErrors errors)
    {
        // With no CA, the rejection flags are left untouched and every certificate passes.
        if (_ca == null)
        {
            return true;
        }

        using var chain = new X509Chain();
        // Trust comes only from _ca, not from the system store, and revocation is not checked.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        // The chain the TLS stack built is ignored and a new one is built against _ca; a host name
        // mismatch is still taken from errors, so it is rejected even when the chain is valid.
        _invalidCa = certificate == null || !chain.Build((X509Certificate2)certificate);
        _certificateRejected = _invalidCa || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
        return !_certificateRejected;
    }
}
