// Stand-in (see File.cs): the Path members the code calls, taking '\' as a separator like '/'.
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        public static string Combine(params string[] paths)
        {
            return Normalize(System.IO.Path.Combine(paths.Select(Normalize).ToArray()));
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(Normalize(path));
        }

        internal static string Normalize(string path)
        {
            return path?.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }
    }
}
