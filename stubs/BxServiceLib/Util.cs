// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. Util gives the folder below the common application data folder.
using System;
using System.IO;

namespace BxServiceLib.Base
{
    public static class Util
    {
        /// <summary>
        /// The common application data folder (under Mono /usr/share) joined with subdir, whose
        /// backslashes are taken as folder separators. The folder is created when create is true.
        /// </summary>
        public static string GetCommonApplicationDataPath(string subdir, bool create)
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string path = basePath;
            if (!string.IsNullOrEmpty(subdir))
            {
                string relative = subdir.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                path = Path.Combine(basePath, relative);
            }
            if (create)
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
