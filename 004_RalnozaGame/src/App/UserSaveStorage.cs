using System;
using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;
using Ralnoza.Core.Persistence;

namespace Ralnoza.Game.App;

/// <summary>Reads, writes and lists save files in a directory.</summary>
public sealed class UserSaveStorage : ISaveStorage
{
    private readonly string _directory;

    public UserSaveStorage(string directory)
    {
        // A fresh install has no saves folder yet; List() would open it and
        // find nothing rather than creating it.
        _directory = directory;
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(directory));
    }

    /// <summary>
    /// Names are joined with "/" as given, so a name is expected to be a plain file name without
    /// separators.
    /// </summary>
    private string PathOf(string name) => _directory + "/" + name;

    public IReadOnlyList<SaveFile> List()
    {
        var files = new List<SaveFile>();
        using var dir = DirAccess.Open(_directory);
        if (dir is null) return files;
        foreach (var file in dir.GetFiles())
        {
            // Skips leftover temp files from an interrupted write so they never show up as saves.
            if (file.EndsWith(".tmp")) continue;
            files.Add(new SaveFile(file, (long)FileAccess.GetModifiedTime(PathOf(file))));
        }
        return files;
    }

    public string? Read(string name)
    {
        // Returns null for a missing save rather than an empty string.
        if (!FileAccess.FileExists(PathOf(name))) return null;
        return FileAccess.GetFileAsString(PathOf(name));
    }

    public void Write(string name, string text)
    {
        // Write to a temp file, then rename into place. A crash partway
        // through must not corrupt the previous save.
        var temp = PathOf(name) + ".tmp";
        using (var file = FileAccess.Open(temp, FileAccess.ModeFlags.Write))
        {
            // If the temp file cannot be opened, the existing save is left untouched and nothing
            // is renamed.
            if (file is null)
            {
                GD.PushWarning("Could not write save file " + name);
                return;
            }
            file.StoreString(text);
        }
        // Rename happens only after the file is closed so the data is flushed before it replaces
        // the old save.
        DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(temp), ProjectSettings.GlobalizePath(PathOf(name)));
    }

    public void Delete(string name)
    {
        if (FileAccess.FileExists(PathOf(name)))
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(PathOf(name)));
    }
}
