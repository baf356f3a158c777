using System.IO;

namespace WhatWatchersWant
{
	internal static class Util
	{
		/// <summary>
		/// On Windows the long-path form, \\?\ before the full path, so that long names open;
		/// where the directory separator is '/', as under Mono on Linux, the path as it is.
		/// </summary>
		internal static string ToNTFSPath(string path) => Path.DirectorySeparatorChar == '/' ? path : @"\\?\" + Path.GetFullPath(path);
	}
}
