// Stand-in for the AlphaFS members the code calls (the NuGet AlphaFS calls Win32 and cannot run
// here), over System.IO. As a Windows file API it takes '\' as a separator, like '/'.
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static FileStream Open(string path, FileMode mode, FileAccess access)
        {
            return System.IO.File.Open(Path.Normalize(path), mode, access);
        }

        public static bool Exists(string path)
        {
            return System.IO.File.Exists(Path.Normalize(path));
        }

        public static StreamWriter AppendText(string path)
        {
            return System.IO.File.AppendText(Path.Normalize(path));
        }
    }
}
