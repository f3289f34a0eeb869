/*
 * Declares directory-existence checks and pattern-based listing of subdirectories and files, flat
 * or recursive by SearchOption, returned as string lists.
 */
using System.Collections.Generic;
using System.IO;

namespace NODE.Infrastructure.Helpers
{
    public interface IFileSystemHelper
    {
        bool DirectoryExists(string path);
        List<string> GetDirectories(string path, string searchPattern, SearchOption searchOption);
        List<string> GetFiles(string path, string searchPattern, SearchOption searchOption);
    }
}
