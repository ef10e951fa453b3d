/*
 * Reads and clears the read-only attribute of a file.
 */
using System.IO;

namespace TfbSetVersion
{
    internal static class FileHelpers
    {
        internal static bool IsReadOnly(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }

        internal static void RemoveReadOnlyFlag(string path)
        {
            // Masks out only the ReadOnly bit, so Hidden, Archive and other flags are kept.
            File.SetAttributes(path, File.GetAttributes(path) & ~(FileAttributes.ReadOnly));
        }
    }
}
