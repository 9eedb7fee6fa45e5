namespace AlteTor.Contracts.Admin;

/// <summary>A file the server streams back, with the headers it was sent under; disposing it closes the answer.</summary>
public sealed class FileResponse : IDisposable
{
    private readonly IDisposable _answer;

    internal FileResponse(IReadOnlyDictionary<string, IEnumerable<string>> headers, Stream stream, IDisposable answer)
    {
        Headers = headers;
        Stream = stream;
        _answer = answer;
    }

    public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }

    public Stream Stream { get; }

    public void Dispose()
    {
        Stream.Dispose();
        _answer.Dispose();
    }
}
