using System.IO;
using System.Linq;

namespace BaseLibrary
{
    public static class DirectoryEx
    {
        /// <summary>
        /// Like Directory.GetFiles, but searchPattern may hold several patterns separated by ';'
        /// (e.g. "AssemblyInfo.cs;AssemblyInfo.vb"); a file matched by two patterns is listed once.
        /// </summary>
        public static string[] GetFiles(this string path, string searchPattern, bool recursive)
        {
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            return searchPattern.Split(';')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .SelectMany(p => Directory.GetFiles(path, p, searchOption))
                .Distinct()
                .ToArray();
        }
    }
}
