using System.Globalization;
using System.Text;

namespace AlteTor.Core;

/// <summary>What <see cref="DurableFile.Load"/> found: the text, and whether it had to move a copy aside to find it.</summary>
public readonly record struct DurableRead(string? Text, bool Recovered);

/// <summary>
/// One small file that is kept together with its older copies (<c>path</c>, then <c>path.1</c> up to
/// <c>path.3</c>) and written atomically: the text is put in <c>path.tmp</c> and flushed to the disc, the copies
/// are shifted down one each, then the flushed copy is moved over <c>path</c>. Every step is a rename in the same
/// directory, so a crash leaves whole copies only, and <see cref="Load"/> falls back to the next copy when
/// <c>path</c> is missing or cannot be used.
/// </summary>
public sealed class DurableFile
{
    /// <summary>How many older copies are kept beside the file itself: <c>.1</c> to <c>.3</c>.</summary>
    public const int Copies = 3;

    private readonly string _path;
    private readonly TimeProvider _time;

    public DurableFile(string path, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(time);
        // The path is resolved once here, so a later change of the current directory does not move
        // the file. Every copy, .tmp and .corrupt- name comes from this one path.
        _path = Path.GetFullPath(path);
        _time = time;
    }

    /// <summary>
    /// Reads the first copy that <paramref name="isValid"/> accepts, falling back down the copies until one is.
    /// A copy that does not is moved aside rather than read again, so the next call cannot find it: the bytes
    /// that could not be parsed are not thrown away, and nothing is ever overwritten by the next save.
    /// </summary>
    public DurableRead Load(Func<string, bool> isValid)
    {
        ArgumentNullException.ThrowIfNull(isValid);

        bool recovered = false;

        // Copies are tried newest first: copy 0 is path itself, then .1 to .3, four files in all.
        // A missing copy is skipped and does not count as recovery.
        for (int copy = 0; copy <= Copies; copy++)
        {
            string path = PathOf(copy);
            if (!File.Exists(path))
            {
                continue;
            }

            string? text;
            try
            {
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (IOException)
            {
                text = null;
            }
            catch (UnauthorizedAccessException)
            {
                text = null;
            }

            // isValid is never called for a copy that could not be read. Both cases are treated
            // alike.
            if (text is not null && isValid(text))
            {
                return new DurableRead(text, recovered);
            }

            recovered = true;
            MoveAside(path);
        }

        // Text is null when no copy was accepted. Recovered then tells a rejected copy apart from
        // no file at all.
        return new DurableRead(null, recovered);
    }

    /// <summary>Writes <paramref name="text"/> so that a crash at any point leaves a copy that can be loaded.</summary>
    public void Save(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Within the same directory, so the renames below do not copy the file between volumes.
        string tempPath = _path + ".tmp";

        // FileMode.Create truncates a .tmp left behind by a save that crashed.
        using (FileStream temp = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
            temp.Write(bytes);
            // The data is flushed before any rename, so path never names a file whose bytes are
            // only in the cache.
            temp.Flush(flushToDisk: true);
        }

        // top counts the copies present from path onwards, stopping at the first gap or at Copies.
        // With path and .1 present, top is 2: .1 moves to .2, then path moves to .1.
        int top = 0;
        while (top < Copies && File.Exists(PathOf(top)))
        {
            top++;
        }

        // Walk down, so that each copy is moved before the one above it takes its name.
        for (int copy = top; copy >= 1; copy--)
        {
            // Overwrite matters only when top is Copies: .2 then replaces .3, and the oldest text
            // is dropped.
            File.Move(PathOf(copy - 1), PathOf(copy), overwrite: true);
        }

        // A crash just before this line leaves no path. Load then finds the previous text in .1,
        // and Load never reads .tmp.
        File.Move(tempPath, _path, overwrite: true);
    }

    private string PathOf(int copy) =>
        copy == 0 ? _path : string.Create(CultureInfo.InvariantCulture, $"{_path}.{copy}");

    private void MoveAside(string path)
    {
        // UTC and invariant, so the same moment gets the same suffix everywhere; the first free number, so two copies
        // moved aside in the same second do not take the same name.
        string stamp = _time.GetUtcNow().UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string destination = _path + ".corrupt-" + stamp;
        int attempt = 1;
        while (File.Exists(destination))
        {
            destination = string.Create(CultureInfo.InvariantCulture, $"{_path}.corrupt-{stamp}-{++attempt}");
        }

        try
        {
            File.Move(path, destination);
        }
        catch (IOException)
        {
            // The file was unreadable above, so it may be why it cannot be moved either. Leave it.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
