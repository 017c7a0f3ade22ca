namespace Shared.Cryptography;

using System.Security.Cryptography;

/// <summary>
/// Secret bytes (e.g. a password) kept in a pinned buffer that is zeroed on Dispose.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;
    private bool _disposed;

    public SecureBytes(ReadOnlySpan<byte> bytes)
    {
        _bytes = GC.AllocateUninitializedArray<byte>(bytes.Length, pinned: true);
        bytes.CopyTo(_bytes);
    }

    public int Length => _bytes.Length;

    /// <summary>A copy of the bytes; the caller should clear it after use.</summary>
    public byte[] ToArray()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return (byte[])_bytes.Clone();
    }

    public SecureBytes Clone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new SecureBytes(_bytes);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }

    public override string ToString() => "***";
}
