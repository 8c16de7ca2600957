/*
 * Finds license files in a "data" folder under the shared documents folder, creating the folder on
 * every lookup. GetFileNames returns bare names whose lowercased extension is listed in
 * allowedExtensions. GetFilePath returns a combined path only when it resolves inside that folder,
 * and an empty string otherwise.
 */
using System.IO;
using System.Linq;

namespace App.Core {
  internal static class DataFiles
  {
    /// <summary>
    /// Перечень файлов рабочей области
    /// </summary>
    public static string[] GetFileNames(string appPath)
    {
      string filepath = GetDataDirectory(appPath);

      return Directory
        .GetFiles(filepath, "*.*")
        .Where(n => allowedExtensions.Contains(Path.GetExtension(n).ToLower()))
        .Select(n => Path.GetFileName(n))
        .ToArray();
    }
    public static string GetFilePath(string appPath, string file)
    {
      if (string.IsNullOrWhiteSpace(file))
      {
        return string.Empty;
      }

      string filepath = GetDataDirectory(appPath);
      string combined = Path.Combine(filepath, file);

      // The trailing separator makes the prefix test exact: with base ...\data\, a path
      // ...\data2\a.lic does not match, and "..\a.lic" resolves outside and yields an empty
      // string.
      string basePath = Path.GetFullPath(filepath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(combined);
      if (!fullPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase))
      {
        return string.Empty;
      }

      // The combined path is returned as built, not the normalized fullPath.
      return combined;
    }

    /// <summary>
    /// Получение пути рабочей директории (и создание, при отсутствии)
    /// </summary>
    private static string GetDataDirectory(string appPath)
    {
      string filepath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments),
        appPath,
        "data"
        );
      // CreateDirectory does nothing when the folder exists, so repeated calls only ensure it is
      // there.
      Directory.CreateDirectory(filepath);

      return filepath;
    }

    /// <summary>
    /// Список доступных разширений лицензий
    /// </summary>
    static string[] allowedExtensions = new[] { ".lic" };
  }
}
