// Stand-in for NAnt: a set of files chosen by include patterns, matched through
//  Microsoft.Extensions.FileSystemGlobbing.
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.FileSystemGlobbing;

namespace NAnt.Core.Types
{
	/// <summary>
	/// The files under a base directory that match include patterns, such as bin/**/*.Tests.dll.
	/// </summary>
	public class FileSet
	{
		/// <summary>
		/// The include patterns.
		/// </summary>
		public List<string> Includes { get; } = new List<string>();

		/// <summary>
		/// The directory the patterns are matched under.
		/// </summary>
		public string BaseDirectory { get; set; }

		/// <summary>
		/// The full paths of the files that the patterns match.
		/// </summary>
		public List<string> FileNames {
			get {
				Matcher matcher = new Matcher();
				matcher.AddIncludePatterns(Includes);
				return matcher.GetResultsInFullPath(BaseDirectory).ToList();
			}
		}
	}
}
