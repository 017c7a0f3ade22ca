// Stand-in for the native TLS-shim library (shim), written for this project.
namespace Shared.Ssl;

public static class SslWrapper
{
    public enum ShimMumResult
    {
        OK,
        NO_DLL,  // multi-user filter library not installed
        FAILED   // installed, but the filter failed to load
    }

    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;
    public static void shim_mum_add_mapping(string ip) => throw new NotImplementedException();
    public static void shim_mum_remove_mapping() => throw new NotImplementedException();

    public static void shim_log_device(string message) => throw new NotImplementedException();

    // Returns the tunnel handle, 0 on failure. arg6 and arg14: meaning unknown (callers pass true and null).
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds, bool arg6,
        bool dtls, bool quic, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? arg14,
        string version, string? connectionBrokers, out ShimConnectStatus status) => throw new NotImplementedException();
    public static void shim_disconnect(uint tunnel) => throw new NotImplementedException();
    public static string? shim_get_nat_mode(uint tunnel) => throw new NotImplementedException();

    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags) => throw new NotImplementedException();

    // Return the number of bytes written to output, negative on failure.
    public static int shim_unpack(byte compression, byte[] input, int inputOffset, int inputLength, byte[] output, int outputLength) => throw new NotImplementedException();
    public static int shim_pack(byte compression, byte[] input, int inputLength, byte[] output, int outputOffset, int outputLength) => throw new NotImplementedException();
}
