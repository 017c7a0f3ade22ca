namespace Shared.Base.Stream;

using System.Text;
using Shared.Base.Stream.Interfaces;

/// <summary>
/// Newline-delimited UTF-8 text messages over a stream (e.g. a pipe or socket to a local driver).
/// </summary>
public sealed class TextMessageStream : ITextMessageCommunication, IDisposable
{
    private readonly System.IO.Stream _stream;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public TextMessageStream(System.IO.Stream stream)
    {
        _stream = stream;
        var encoding = new UTF8Encoding(false);
        _reader = new StreamReader(stream, encoding, false, 4096, leaveOpen: true);
        _writer = new StreamWriter(stream, encoding, 4096, leaveOpen: true) { AutoFlush = true };
    }

    /// <summary>Throws IOException when the other side closed the stream.</summary>
    public async Task<string> ReadMessageAsync() =>
        await _reader.ReadLineAsync().ConfigureAwait(false) ?? throw new IOException("Stream closed.");

    public void SendMessage(string message)
    {
        _writeLock.Wait();
        try
        {
            _writer.WriteLine(message);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task SendMessageAsync(string message)
    {
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _writer.WriteLineAsync(message).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        _reader.Dispose();
        _writer.Dispose();
        _stream.Dispose();
        _writeLock.Dispose();
    }
}
