/*
 * Value that RestFetcher sends verbatim as the HTTP Authorization header; empty by default.
 */
namespace Shared.Communication.Rpc.Fetcher.Factory;

public class AuthorizationHeader
{
    public string Authorization { get; set; } = "";
}
