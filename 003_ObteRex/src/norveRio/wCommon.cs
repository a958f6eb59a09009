using System;
using System.IO;

namespace norveRio
{
public class wCommon
{
	/// <summary>The folder the program runs from, without a trailing separator.</summary>
	public static string baseDirectory
	{
		get { return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
	}
}
}
