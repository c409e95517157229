/*
 * Ensures a directory exists, creating it and any missing parents.
 */
using System.IO;

namespace PRUtility
{
    public static class Helper
    {
        public static void CreateDir(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
