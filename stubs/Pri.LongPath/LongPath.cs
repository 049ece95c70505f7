// Stand-in for the Pri.LongPath library: the Path and File members that the converter calls,
// handed on to System.IO.
namespace Pri.LongPath
{
    public static class Path
    {
        public static string Combine(string first, string second) => System.IO.Path.Combine(first, second);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetTempPath() => System.IO.Path.GetTempPath();
    }

    public static class File
    {
        public static System.IO.FileStream OpenRead(string path) => System.IO.File.OpenRead(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
    }
}
