/*
 * Reads and clears a file's read-only attribute.
 */
using System.IO;

namespace VsCheckRef
{
	static class FileHelpers
	{
		internal static bool IsReadOnly(string path)
		{
			var attributes = File.GetAttributes(path);
			return (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
		}

		internal static void RemoveReadOnlyFlag(string path)
		{
			var attributes = File.GetAttributes(path);
			// Clears only that bit; e.g. ReadOnly|Archive becomes Archive.
			File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
		}
	}
}
