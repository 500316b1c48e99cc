// Stand-in (see File.cs): the Directory, FileInfo and DirectoryInfo members the code calls.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(Path.Normalize(path));
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(Path.Normalize(path));
        }
    }

    public class FileInfo
    {
        private readonly System.IO.FileInfo _info;

        public FileInfo(string path)
        {
            _info = new System.IO.FileInfo(Path.Normalize(path));
        }

        public long Length => _info.Length;
    }
}

namespace Alphaleonis.Win32.Filesystem
{
    public class DirectoryInfo
    {
        private readonly System.IO.DirectoryInfo _info;

        public DirectoryInfo(string path)
            : this(new System.IO.DirectoryInfo(Path.Normalize(path)))
        {
        }

        private DirectoryInfo(System.IO.DirectoryInfo info)
        {
            _info = info;
        }

        public string Name => _info.Name;

        public DirectoryInfo[] GetDirectories()
        {
            return System.Array.ConvertAll(_info.GetDirectories(), d => new DirectoryInfo(d));
        }
    }
}
