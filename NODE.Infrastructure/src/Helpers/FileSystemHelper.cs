/*
 * Each member forwards to the matching System.IO.Directory call, and the Get methods copy the
 * returned arrays into new lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// IFileSystemHelper on the real file system.
    /// </summary>
    public class FileSystemHelper : IFileSystemHelper
    {
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public List<string> GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            // Directory.GetDirectories throws for a path that does not exist, so callers can check
            // DirectoryExists first.
            return Directory.GetDirectories(path, searchPattern, searchOption).ToList();
        }

        public List<string> GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption).ToList();
        }
    }
}
