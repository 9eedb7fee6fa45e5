/*
 * Tests that DurableFile.Load returns the newest saved text that passes the caller's check. When
 * the current file fails that check, Load falls back to an older shifted copy. VersionedFile falls
 * back in the same way to a file saved under an older version number. Each test works in its own
 * temporary folder, which Dispose deletes.
 */
using AlteTor.Core;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class DurableFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("core-durable-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The check handed to Load: text counts as whole only when it starts with '{' and ends with
    /// '}'.
    /// </summary>
    private static bool IsWhole(string text) => text.StartsWith('{') && text.EndsWith('}');

    [Fact]
    public void A_saved_file_reads_back_and_a_damaged_or_half_written_one_falls_back()
    {
        string path = Path.Combine(_folder, "settings.json");
        DurableFile file = new(path, TimeProvider.System);
        file.Save("{1}");
        file.Save("{2}");
        Assert.Equal(new DurableRead("{2}", false), file.Load(IsWhole));

        File.WriteAllText(path, "{3");
        // The broken current file is moved aside under a .corrupt- name, and the read falls back
        // to the save before it, {1}, with the flag set.
        Assert.Equal(new DurableRead("{1}", true), file.Load(IsWhole));
        Assert.Single(Directory.GetFiles(_folder, "settings.json.corrupt-*"));

        // A save that stopped before its last rename leaves only .tmp and the shifted copies.
        file.Save("{4}");
        File.Move(path, path + ".tmp", overwrite: true);
        // The .tmp text {4} is not taken; Load reads {1} from the copies, and the flag stays false
        // because no file failed the check.
        Assert.Equal(new DurableRead("{1}", false), file.Load(IsWhole));
    }

    [Fact]
    public void A_versioned_file_falls_back_to_the_older_version_and_keeps_three_copies()
    {
        new VersionedFile(_folder, "workspace", 1, TimeProvider.System).Save("{old}");
        VersionedFile current = new(_folder, "workspace", 2, TimeProvider.System);
        // The version 2 instance reads the file saved under version 1 and reports that version
        // along with its text.
        Assert.Equal(new VersionedRead("{old}", 1, false), current.Load((_, text) => IsWhole(text)));

        DurableFile file = new(Path.Combine(_folder, "many.json"), TimeProvider.System);
        for (int i = 0; i < 6; i++)
        {
            file.Save("{" + i + "}");
        }

        // Six saves leave the current file {5} plus Copies older ones, so .1 holds {4}, .2 holds
        // {3} and .3 holds {2}.
        Assert.Equal(DurableFile.Copies + 1, Directory.GetFiles(_folder, "many.json*").Length);
        Assert.Equal("{2}", File.ReadAllText(Path.Combine(_folder, "many.json.3")));
    }
}
