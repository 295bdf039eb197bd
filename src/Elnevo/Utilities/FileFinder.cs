/*
 * Joins the title's install location with a relative path to build a full path.
 */
using Microsoft.Xna.Framework.Storage;
using System.IO;

namespace Elnevo.Utilities
{
	public static class FileFinder
	{
		public static string getFullPathTo(string local)
		{
			return Path.Combine(StorageContainer.TitleLocation, local);
		}
	}
}
