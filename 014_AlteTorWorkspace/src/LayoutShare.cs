/*
 * Turns a workspace into compact pasteable text and back. Write strips closed entries and each
 * window's stage view and camera, serialises to JSON, deflates the result, and Base64Url-encodes
 * it behind the prefix and version number. Read checks prefix, version and size, inflates with a
 * cap, then parses and strips the result again, reporting failures as a ShareProblem.
 */
namespace AlteTor.Workspace;

using System;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

public static class LayoutShare
{
    public const int Version = 1;
    public const int TextLimit = 64 * 1024;
    public const int JsonLimit = 1024 * 1024;
    private const string Prefix = "arlayout";

    public static string Write(WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        using var output = new MemoryStream();
        // The deflate stream is disposed before output.ToArray so its final block is flushed into
        // output; reading inside this block would give truncated data.
        using (var compressed = new DeflateStream(output, CompressionLevel.SmallestSize))
        {
            compressed.Write(Encoding.UTF8.GetBytes(WorkspaceJson.Write(Shareable(workspace))));
        }

        return string.Create(CultureInfo.InvariantCulture, $"{Prefix}{Version}:") + Base64Url.EncodeToString(output.ToArray());
    }

    public static SharedLayout Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Whitespace is removed anywhere, so text that was wrapped or indented when pasted still
        // decodes.
        var compact = new string(text.Where(letter => !char.IsWhiteSpace(letter)).ToArray());
        if (!compact.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return Problem(ShareProblem.NotALayout);
        }

        var separator = compact.IndexOf(':', StringComparison.Ordinal);
        // The version is the text between the prefix and the first colon, so "arlayout1:..." gives
        // 1; with no colon the text is empty and the result is NotALayout.
        var versionText = separator >= 0 ? compact[Prefix.Length..separator] : "";
        if (versionText.Length == 0 || !versionText.All(char.IsAsciiDigit) ||
            !int.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out var version))
        {
            return Problem(ShareProblem.NotALayout);
        }

        // Older versions are accepted; only versions above the current one are refused.
        if (version > Version)
        {
            return Problem(ShareProblem.TooNew);
        }

        if (compact.Length > TextLimit)
        {
            return Problem(ShareProblem.TooLarge);
        }

        byte[] json;
        try
        {
            json = Inflate(Base64Url.DecodeFromChars(compact.AsSpan(separator + 1)));
        }
        catch (FormatException)
        {
            return Problem(ShareProblem.Damaged);
        }
        catch (InvalidDataException)
        {
            return Problem(ShareProblem.Damaged);
        }

        if (json.Length > JsonLimit)
        {
            return Problem(ShareProblem.TooLarge);
        }

        var workspace = WorkspaceJson.Read(Encoding.UTF8.GetString(json));
        // Shareable runs again on imported data, so a received layout never brings closed entries,
        // stage view or camera with it.
        return workspace is null ? Problem(ShareProblem.Damaged) : new SharedLayout(Shareable(workspace), ShareProblem.None);
    }

    private static WorkspaceSnapshot Shareable(WorkspaceSnapshot workspace)
    {
        return workspace.WithoutClosed() with
        {
            Windows = [.. workspace.Windows.Select(window => window with { StageView = null, StageCamera = null })],
        };
    }

    private static byte[] Inflate(byte[] deflated)
    {
        using var decompressed = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress);
        using var result = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        // Stops once more than JsonLimit bytes are collected, so input that inflates hugely holds
        // at most JsonLimit plus one 16 KiB buffer before Read reports TooLarge.
        while (result.Length <= JsonLimit && (read = decompressed.Read(buffer)) > 0)
        {
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    private static SharedLayout Problem(ShareProblem problem) => new(null, problem);
}

public readonly record struct SharedLayout(WorkspaceSnapshot? Workspace, ShareProblem Problem);
