/*
 * Trims every trailing separator from a path, then appends exactly one.
 */
using System.IO;

namespace MyDownloader.Core.Common
{
	public static class PathHelper
	{
		public static string GetWithBackslash(string path)
		{
			return path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		}
	}
}
