/*
 * Supplies the helpers the test classes build on. ReadProgress parses whatever the shared tracker
 * last wrote, WriteFile creates missing parent folders before writing, and Dispose removes the
 * whole folder afterwards.
 */
using Newtonsoft.Json.Linq;

namespace SharedUtilities.Tests
{
    // Gives each test a temp folder of its own, with a ProgressTracker writing "Progress.json" there
    public abstract class TempFolderTests : IDisposable
    {
        protected TempFolderTests()
        {
            // xUnit builds a new instance for each test, so every test gets its own uniquely named
            // folder and cannot see another test's files.
            TempPath = Directory.CreateTempSubdirectory("SharedUtilitiesTests").FullName;
            ProgressTracker = new ProgressTracker("Progress", TempPath);
        }

        protected string TempPath { get; }
        protected ProgressTracker ProgressTracker { get; }

        protected JObject ReadProgress()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(TempPath, "Progress.json")));
        }

        protected string WriteFile(string relativePath, string content)
        {
            var path = Path.Combine(TempPath, relativePath);
            // Parent folders are created first, so callers can pass nested paths such as
            // source/sub/b.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(TempPath, true);
        }
    }
}
