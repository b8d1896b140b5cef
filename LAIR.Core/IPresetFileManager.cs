/*
 * Contract for loading, saving and deleting presets of type T; implementing types must supply the
 * static LoadFromFile and SaveFile.
 */
using System.Collections.Generic;

namespace LAIR.Core;

public interface IPresetFileManager<T>
{
    List<T> LoadAllUser();
    List<T> LoadAllSystem();
    List<T> LoadFromFolder(string filePath);
    static abstract T LoadFromFile(string filePath);
    static abstract void SaveFile(T file, string folderPath, bool encrypt = false);
    void SaveUser(T user);
    void DeleteUser(T user);
}
