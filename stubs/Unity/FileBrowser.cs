// Stands in for the SimpleFileBrowser asset: real file helpers and load/save dialogs the host answers.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SimpleFileBrowser
{
    public struct FileSystemEntry
    {
        public readonly string Path;
        public readonly string Name;
        public readonly string Extension;

        public FileSystemEntry(string path, bool isDirectory)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Extension = isDirectory ? string.Empty : System.IO.Path.GetExtension(path);
        }
    }

    public static class FileBrowserHelpers
    {
        public static bool FileExists(string path) { return File.Exists(path); }
        public static bool DirectoryExists(string path) { return Directory.Exists(path); }
        public static long GetFilesize(string path) { return new FileInfo(path).Length; }
        public static string GetFilename(string path) { return Path.GetFileName(path); }
        public static byte[] ReadBytesFromFile(string path) { return File.ReadAllBytes(path); }

        // Creates (or empties) the file, and its folder if missing; returns its path.
        public static string CreateFileInDirectory(string directoryPath, string filename)
        {
            Directory.CreateDirectory(directoryPath);
            string path = Path.Combine(directoryPath, filename);
            File.Create(path).Dispose();
            return path;
        }

        // Appends the first length bytes of bytes.
        public static void AppendBytesToFile(string path, byte[] bytes, int length)
        {
            using FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
            fs.Write(bytes, 0, length);
        }

        // Every file and folder under path, subfolders included (callers key roms by bare name).
        // The extension is the last suffix only.
        public static List<FileSystemEntry> GetEntriesInDirectory(string path, bool extractOnlyLastSuffix)
        {
            List<FileSystemEntry> entries = new List<FileSystemEntry>();
            foreach (string entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories))
                entries.Add(new FileSystemEntry(entry, Directory.Exists(entry)));
            return entries;
        }
    }

    public static class FileBrowser
    {
        public enum PickMode { Files = 0, Folders = 1, FilesAndFolders = 2 }

        public class Filter
        {
            public Filter(string name, params string[] extensions) { }
        }

        // A dialog waits until the host calls Answer.
        class Wait : CustomYieldInstruction
        {
            public override bool keepWaiting { get { return IsOpen; } }
        }

        static volatile bool isOpen;

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }
        public static bool IsOpen { get { return isOpen; } }

        // Filters only shape the dialog's list, which the host does not show.
        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters) { }
        public static void SetDefaultFilter(string defaultFilter) { }

        public static CustomYieldInstruction WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection, string initialPath, string initialFilename, string title, string loadButtonText)
        {
            return Open();
        }

        public static CustomYieldInstruction WaitForSaveDialog(PickMode pickMode, bool allowMultiSelection, string initialPath, string initialFilename, string title, string saveButtonText)
        {
            return Open();
        }

        static CustomYieldInstruction Open()
        {
            Success = false;
            Result = null;
            isOpen = true;
            return new Wait();
        }

        // The host's answer to the open dialog: the chosen paths, or none (or null) to cancel.
        public static void Answer(params string[] paths)
        {
            Success = paths != null && paths.Length > 0;
            Result = Success ? paths : null;
            isOpen = false;
        }
    }
}
