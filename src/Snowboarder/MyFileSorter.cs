/*
 * Orders files by name so that null entries come first, for use wherever a list of FileInfo
 * objects is sorted.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public class MyFileSorter : IComparer<FileInfo>
    {
        public int Compare(FileInfo xInfo, FileInfo yInfo)
        {
            if (xInfo == null && yInfo == null)
                return 0;
            if (xInfo == null)
                return -1;
            if (yInfo == null)
                return 1;
            // String.CompareTo compares the bare file names with current-culture rules, so
            // directory paths and extensions add nothing beyond the name text.
            return xInfo.Name.CompareTo(yInfo.Name);
        }
    }
}
