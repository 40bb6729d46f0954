/*
 * Checks ZipHandler.TryZipDirectory against a real archive read back with ZipFile and through the
 * progress keys it writes. A nested folder must be stored under relative paths, and a missing
 * folder must fail with its path in the error.
 */
using System.IO.Compression;
using Xunit;

namespace SharedUtilities.Tests
{
    public class ZipHandlerTests : TempFolderTests
    {
        [Fact]
        public void TryZipDirectoryStoresEachFileUnderItsRelativePath()
        {
            WriteFile(Path.Combine("source", "a.txt"), "a");
            WriteFile(Path.Combine("source", "sub", "b.txt"), "b");
            // The zip goes into an out folder that does not exist yet, so a pass also means the
            // handler created it.
            var zipPath = Path.Combine(TempPath, "out", "source.zip");

            Assert.True(new ZipHandler().TryZipDirectory(Path.Combine(TempPath, "source"), zipPath, ProgressTracker));

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var contents = archive.Entries.ToDictionary(x => x.FullName, x => new StreamReader(x.Open()).ReadToEnd());
                // Entry names use forward slashes and no source-folder prefix, so the entry is
                // sub/b.txt rather than source\sub\b.txt.
                Assert.Equal(new Dictionary<string, string> { { "a.txt", "a" }, { "sub/b.txt", "b" } }, contents);
            }
            var progress = ReadProgress();
            Assert.Equal("Complete", (string?)progress["ZipCreationStatus"]);
            // FilesProcessed is written as done/total, here 2 of 2.
            Assert.Equal("2/2", (string?)progress["FilesProcessed"]);
        }

        [Fact]
        public void TryZipDirectoryOfAMissingFolderReturnsFalseAndWritesItsError()
        {
            var sourcePath = Path.Combine(TempPath, "missing");
            var zipPath = Path.Combine(TempPath, "missing.zip");

            Assert.False(new ZipHandler().TryZipDirectory(sourcePath, zipPath, ProgressTracker));

            Assert.Contains(sourcePath, (string?)ReadProgress()["Error"]);
            Assert.False(File.Exists(zipPath));
        }
    }
}
