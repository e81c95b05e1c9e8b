// Stand-in for the NiceIO path library: only the members this program calls.
namespace NiceIO
{
    public class NPath(string path)
    {
        public static explicit operator NPath(string path) => new NPath(path);
        public string FileName => System.IO.Path.GetFileName(path);
        public bool IsRelative => !System.IO.Path.IsPathRooted(path);
        public string ReadAllText() => System.IO.File.ReadAllText(path);
        public override string ToString() => path;
    }
}
