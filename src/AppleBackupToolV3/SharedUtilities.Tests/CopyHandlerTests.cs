/*
 * Checks CopyHandler through both the files on disk and the progress file its tracker writes: a
 * single-file copy with MD5 verification, keeping or overwriting an existing destination, a
 * missing source, and directory copies with and without recursion. As the cases here use it, the
 * constructor's third argument is the overwrite flag and the fourth turns on MD5 verification.
 */
using Xunit;

namespace SharedUtilities.Tests
{
    public class CopyHandlerTests : TempFolderTests
    {
        [Fact]
        public void TryCopyCopiesTheBytesAndVerifiesThemByMD5()
        {
            // Over two buffers of 1 MB, so that the copy takes several reads
            var content = new byte[2_500_000];
            // A fixed seed of 1 gives the same bytes on every run, so a failure can be repeated.
            new Random(1).NextBytes(content);
            var sourcePath = Path.Combine(TempPath, "source.bin");
            File.WriteAllBytes(sourcePath, content);
            // The out folder does not exist yet, so a pass also means TryCopy created it.
            var destinationPath = Path.Combine(TempPath, "out", "copy.bin");

            Assert.True(new CopyHandler(sourcePath, destinationPath, false, true, ProgressTracker).TryCopy());

            Assert.Equal(content, File.ReadAllBytes(destinationPath));
            var progress = ReadProgress();
            Assert.Equal("FileCopy", (string?)progress["SubOperation"]);
            Assert.Equal("Complete", (string?)progress["CopyStatus"]);
            // CopiedLength must equal the full 2,500,000 bytes, so every read has to reach the
            // destination.
            Assert.Equal(content.Length, (long)progress["CopiedLength"]!);
            // Two missing hashes would also compare equal here, which is why CopyVerifiedByMD5 is
            // checked next.
            Assert.Equal((string?)progress["SourceMD5"], (string?)progress["DestinationMD5"]);
            Assert.True((bool)progress["CopyVerifiedByMD5"]!);
        }

        [Theory]
        [InlineData(false, "old")]
        [InlineData(true, "new")]
        public void TryCopyKeepsOrOverwritesAnExistingDestination(bool overwrite, string expectedContent)
        {
            // The source holds "new" and the destination "old", so the final text shows which one
            // won.
            var sourcePath = WriteFile("source.txt", "new");
            var destinationPath = WriteFile("destination.txt", "old");

            Assert.True(new CopyHandler(sourcePath, destinationPath, overwrite, false, ProgressTracker).TryCopy());

            Assert.Equal(expectedContent, File.ReadAllText(destinationPath));
            var completionInfo = (string?)ReadProgress()["CompletionInfo"];
            // Without overwrite, TryCopy still returns true and records NoOverwriteAlreadyExists;
            // with overwrite, CompletionInfo stays null.
            Assert.Equal(overwrite ? null : "NoOverwriteAlreadyExists", completionInfo);
        }

        [Fact]
        public void TryCopyOfAMissingSourceReturnsFalseAndWritesItsError()
        {
            var sourcePath = Path.Combine(TempPath, "missing.txt");

            Assert.False(new CopyHandler(sourcePath, Path.Combine(TempPath, "copy.txt"), true, false, ProgressTracker).TryCopy());

            // The error text must name the missing path, and no destination file may be left
            // behind.
            Assert.Contains(sourcePath, (string?)ReadProgress()["Error"]);
            Assert.False(File.Exists(Path.Combine(TempPath, "copy.txt")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TryCopyDirectoryCopiesSubFoldersOnlyWhenRecursive(bool recursive)
        {
            // Files at three depths (top, sub, sub/deeper) check that recursion goes past a single
            // level.
            WriteFile(Path.Combine("source", "a.txt"), "a");
            WriteFile(Path.Combine("source", "sub", "b.txt"), "b");
            WriteFile(Path.Combine("source", "sub", "deeper", "c.txt"), "c");
            var destinationPath = Path.Combine(TempPath, "destination");

            Assert.True(new CopyHandler(Path.Combine(TempPath, "source"), destinationPath, false, false, ProgressTracker).TryCopyDirectory(recursive));

            Assert.Equal("a", File.ReadAllText(Path.Combine(destinationPath, "a.txt")));
            // Without recursion not even the sub folder is created; only the top-level file is
            // copied.
            Assert.Equal(recursive, Directory.Exists(Path.Combine(destinationPath, "sub")));
            if (recursive)
            {
                Assert.Equal("b", File.ReadAllText(Path.Combine(destinationPath, "sub", "b.txt")));
                Assert.Equal("c", File.ReadAllText(Path.Combine(destinationPath, "sub", "deeper", "c.txt")));
            }
            var progress = ReadProgress();
            Assert.Equal("DirectoryCopy", (string?)progress["SubOperation"]);
            Assert.Equal("Complete", (string?)progress["CopyStatus"]);
        }

        [Fact]
        public void TryCopyDirectoryKeepsExistingFilesWhenNotOverwriting()
        {
            // Both levels of the destination already hold "old" files, so a non-overwriting
            // recursive copy must leave each one unchanged and still return true.
            WriteFile(Path.Combine("source", "a.txt"), "new");
            WriteFile(Path.Combine("source", "sub", "b.txt"), "new");
            var keptTopPath = WriteFile(Path.Combine("destination", "a.txt"), "old");
            var keptSubPath = WriteFile(Path.Combine("destination", "sub", "b.txt"), "old");

            Assert.True(new CopyHandler(Path.Combine(TempPath, "source"), Path.Combine(TempPath, "destination"), false, false, ProgressTracker).TryCopyDirectory(true));

            Assert.Equal("old", File.ReadAllText(keptTopPath));
            Assert.Equal("old", File.ReadAllText(keptSubPath));
        }
    }
}
