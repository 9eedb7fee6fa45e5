namespace AlteTor.UpdateKit;

/// <summary>Everything the installer does to the files it writes under the update folder.</summary>
public interface IInstallFiles
{
    /// <summary>Whether the path is a file or a folder, from the disk.</summary>
    bool Exists(string path);

    /// <summary>A file's whole text, from the disk.</summary>
    string ReadText(string path);

    /// <summary>
    /// Writes a file, creating or replacing it, and returns once it is flushed to the disk.
    /// </summary>
    void WriteFlushed(string path, string text);

    /// <summary>Copies a file from one path to another.</summary>
    void Copy(string from, string to);

    /// <summary>
    /// Moves a file within the update folder.
    /// </summary>
    void Move(string from, string to);

    /// <summary>Creates the folder, and every folder above it.</summary>
    void CreateFolder(string path);

    /// <summary>
    /// The full paths of the folders directly inside the folder.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<string> Folders(string path);

    /// <summary>Every file at or below a path, as full paths, empty when there is none.</summary>
    System.Collections.Generic.IReadOnlyList<string> Files(string path);

    /// <summary>Removes a file, allowing it to be gone already.</summary>
    void DeleteFile(string path);

    /// <summary>Removes a folder and everything in it, allowing it to be gone already.</summary>
    void DeleteFolder(string path);
}
