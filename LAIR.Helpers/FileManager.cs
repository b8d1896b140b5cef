/*
 * Thin wrappers over file calls for text files, plus a routine that replaces the .lair files of
 * the system IR folder with those in a zip.
 */
using System.IO.Compression;

namespace LAIR.Helpers;

public static class FileManager
{
    public static string LoadStringFile(string path) => File.ReadAllText(path);

    public static void SaveStringFile(string data, string path)
    {
        // GetFullPath comes first so that a bare file name still yields a folder rather than an
        // empty one; CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, data);
    }

    public static void SaveStringFile(string data, string pathWithoutExtension, string extension) =>
        SaveStringFile(data, pathWithoutExtension + extension);

    public static string[] GetFilesInFolder(string folder, string extension) =>
        Directory.GetFiles(folder, "*" + extension);

    public static void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Replaces the .lair files of the system IR folder with those held in the zip.
    /// </summary>
    public static void ReplaceSystemIRs(string zipPath)
    {
        string folder = Constants.FILE_LOCATION_SYSTEM_IR;
        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        // The zip is opened before anything is deleted, so a zip that cannot be opened leaves the
        // old IRs in place.
        foreach (var file in GetFilesInFolder(folder, ".lair")) File.Delete(file);

        foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".lair")))
        {
            // Entry.Name drops the entry's folders, so nested entries land flat and entries with
            // the same name overwrite each other; the suffix match is case-sensitive.
            entry.ExtractToFile(Path.Combine(folder, entry.Name), true);
        }
    }
}
