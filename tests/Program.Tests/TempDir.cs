using System.IO;

namespace Program.Tests
{
    // A folder of its own for one test, deleted afterwards.
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder, so tests running in parallel never share a folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        // A saved XML file's text on one line, without its indentation, to compare with the exact form.
        public static string OneLine(string file)
        {
            // Removes line breaks and every run of two spaces, which would also shorten a value
            // that holds double spaces.
            return System.IO.File.ReadAllText(file).Replace("\r", "").Replace("\n", "").Replace("  ", "");
        }

        public void Dispose()
        {
            // Recursive, so files and subfolders the test left behind go too.
            Directory.Delete(Path, true);
        }
    }
}
