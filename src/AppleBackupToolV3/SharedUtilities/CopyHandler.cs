/*
 * Copies a single file or a whole directory while writing progress records through a shared
 * ProgressTracker. TryCopy checks the source, creates the destination folder, then streams the
 * file in 1 MB chunks with an optional MD5 comparison. TryCopyDirectory creates one new
 * CopyHandler per file and per subdirectory, all holding the same tracker. Each nested call
 * therefore rewrites SubOperation and the progress file in turn, so the parent has to restore its
 * own label after its children return.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;

namespace SharedUtilities
{
    public class CopyHandler
    {
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public bool Overwrite { get; set; }
        public bool VerifyCopy { get; set; }
        public ProgressTracker ProgressTracker { get; set; }
        public CopyHandler(string sourcePath, string destinationPath, bool overwrite, bool verifyCopy, ProgressTracker progressTracker)
        {
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
            Overwrite = overwrite;
            VerifyCopy = verifyCopy;
            ProgressTracker = progressTracker;
        }
        /// <summary>
        /// Returns false without writing anything when a path is empty or there is no tracker,
        /// because there is nowhere to report. After that, each failing check writes one Error
        /// record and returns false. Success writes a final record that carries the dictionary
        /// built below.
        /// </summary>
        public bool TryCopy()
        {
            if (string.IsNullOrEmpty(SourcePath)) return false;
            if (string.IsNullOrEmpty(DestinationPath)) return false;
            if (ProgressTracker == null) return false;

            // Set before the first write so that every record from this copy is tagged FileCopy,
            // even if a directory copy had set another label on the shared tracker.
            ProgressTracker.SubOperation = "FileCopy";

            // Create progress dictionary
            Dictionary<string, object> progressDict = new Dictionary<string, object>
            {
                { "SourcePath", SourcePath },
                { "DestinationPath", DestinationPath },
                { "WillOverwrite", Overwrite },
                { "WillVerify", VerifyCopy }
            };

            // Check paths and overwrite
            try
            {
                // File.Exists is false for a directory path as well as for a missing file, so
                // passing a folder here is reported as a missing source.
                if (!File.Exists(SourcePath))
                {
                    ProgressTracker.UpdateProgress("Error", $"Source path: '{SourcePath}' does not exist, or is not accessible");
                    return false;
                }
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            try
            {
                // GetDirectoryName gives null for a root and an empty string for a bare name such
                // as "out.bin", so both of those destinations are rejected rather than written to
                // the current folder.
                var outputDir = Path.GetDirectoryName(DestinationPath) ?? "";
                if (string.IsNullOrEmpty(outputDir))
                {
                    ProgressTracker.UpdateProgress("Error", $"Could not determine the output directory path from destination path: '{DestinationPath}'");
                    return false;
                }
                Directory.CreateDirectory(outputDir);
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            try
            {
                // An existing destination with Overwrite off counts as success. Only a Complete
                // record with CompletionInfo is written, and the existing file is left untouched.
                if (File.Exists(DestinationPath) && !Overwrite)
                {
                    progressDict.TryAdd("Status", "Complete");
                    progressDict.TryAdd("CompletionInfo", "NoOverwriteAlreadyExists");
                    ProgressTracker.UpdateProgress(progressDict);
                    return true;
                }
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }

            // Open buffer for stream use
            const int bufferSize = 1024 * 1024; // 1 MB buffer
            // One buffer per call, reused for every chunk of the copy.
            byte[] buffer = new byte[bufferSize];

            try
            {
                var sw = Stopwatch.StartNew();
                using (var sourceStream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // This point is reached only when the destination is absent or Overwrite is
                    // on. FileMode.Create then truncates any existing file, and PreallocationSize
                    // reserves the source length up front.
                    var fileStreamOptions = new FileStreamOptions
                    {
                        Mode = FileMode.Create,
                        Access = FileAccess.Write,
                        Share = FileShare.Read,
                        PreallocationSize = sourceStream.Length,
                        Options = FileOptions.SequentialScan
                    };

                    using (var destinationStream = new FileStream(DestinationPath, fileStreamOptions))
                    {
                        long totalLength = sourceStream.Length;
                        long copiedLength = 0;
                        int bytesRead;
                        progressDict.TryAdd("TotalLength", totalLength);
                        // Example: a 3,670,016-byte file (3.5 MB) takes four reads. After the
                        // first read the record shows 1,048,576 bytes copied and "28.57" percent.
                        while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destinationStream.Write(buffer, 0, bytesRead);
                            copiedLength += bytesRead;
                            double percentageComplete = ((double)copiedLength / totalLength) * 100;
                            // Only the last chunk reaches exactly 100, since copiedLength then
                            // equals totalLength. Its update is skipped here so that the final
                            // record, written after any verification, is the one left in the file.
                            // An empty file never enters the loop.
                            var copyStatus = percentageComplete == 100 ? "Complete" : "InProgress";
                            progressDict.AddOrUpdate("CopyStatus", copyStatus);
                            progressDict.AddOrUpdate("CopiedLength", copiedLength);
                            // Stored as a two-decimal string, so the JSON carries text such as
                            // "28.57" rather than a number.
                            progressDict.AddOrUpdate("PercentageComplete", $"{percentageComplete:f2}");
                            if (copyStatus != "Complete") ProgressTracker.UpdateProgress(progressDict);
                        }
                        // Close the streams
                        sourceStream.Dispose();
                        // Both handles are closed here so that the written data is flushed before
                        // the files are reopened for hashing. The enclosing using blocks dispose
                        // them again later.
                        destinationStream.Dispose();
                        // MD5 verify the resulting copy
                        if (VerifyCopy)
                        {
                            try
                            {
                                // One MD5 instance hashes both files; ComputeHash starts a fresh
                                // hash on each call.
                                using var md5 = MD5.Create();
                                byte[] sourceHashBytes;
                                byte[] destinationHashBytes;
                                using (var sourceFile = File.OpenRead(SourcePath)) sourceHashBytes = md5.ComputeHash(sourceFile);
                                using (var destinationFile = File.OpenRead(DestinationPath)) destinationHashBytes = md5.ComputeHash(destinationFile);

                                // BitConverter gives dash-separated uppercase hex pairs, and
                                // removing the dashes leaves one continuous hex string.
                                progressDict.AddOrUpdate("SourceMD5", BitConverter.ToString(sourceHashBytes).Replace("-", ""));
                                progressDict.AddOrUpdate("DestinationMD5", BitConverter.ToString(destinationHashBytes).Replace("-", ""));

                                if (!sourceHashBytes.SequenceEqual(destinationHashBytes))
                                {
                                    progressDict.AddOrUpdate("CopyStatus", "FailedMD5Mismatch");
                                    // A mismatch writes a single Error record and returns false,
                                    // even though the destination file remains on disk.
                                    ProgressTracker.UpdateProgress("Error", "Copy failed, MD5 mismatch");
                                    return false;
                                }
                                else progressDict.AddOrUpdate("CopyVerifiedByMD5", true);
                            }
                            catch (Exception e)
                            {
                                ProgressTracker.UpdateProgress("Error", e.Message);
                            }
                        }
                        progressDict.AddOrUpdate("CopyStatus", "Complete");
                        // The elapsed time includes opening the streams, the copy and any
                        // verification, because the stopwatch started before the source was
                        // opened.
                        progressDict.AddOrUpdate("CopyTime", sw.Elapsed);
                        ProgressTracker.UpdateProgress(progressDict);
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the files directly inside SourcePath first, then, when recursive is true, each
        /// subdirectory through a nested call. It returns true only when every file and every
        /// visited subdirectory reported success.
        /// </summary>
        public bool TryCopyDirectory(bool recursive)
        {
            if (string.IsNullOrEmpty(SourcePath)) return false;
            if (string.IsNullOrEmpty(DestinationPath)) return false;
            if (ProgressTracker == null) return false;

            ProgressTracker.SubOperation = "DirectoryCopy";

            // Create progress dictionary
            Dictionary<string, object> progressDict = new Dictionary<string, object>
            {
                { "SourcePath", SourcePath },
                { "DestinationPath", DestinationPath },
                { "WillOverwrite", Overwrite },
                { "WillVerify", VerifyCopy }
            };

            // Check paths and overwrite
            try
            {
                if (!Directory.Exists(SourcePath))
                {
                    ProgressTracker.UpdateProgress("Error", $"Source path: '{SourcePath}' does not exist, or is not accessible");
                    return false;
                }
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            try
            {
                // CreateDirectory also succeeds when the folder already exists, so copying into an
                // existing destination is allowed.
                Directory.CreateDirectory(DestinationPath);
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }

            try
            {
                // Create the destination directory
                Directory.CreateDirectory(DestinationPath);

                // Get all the directories and files in the source directory
                DirectoryInfo dir = new DirectoryInfo(SourcePath);
                // Only direct children are listed; deeper levels are reached through the recursive
                // calls below.
                DirectoryInfo[] subDirs = dir.GetDirectories();
                FileInfo[] files = dir.GetFiles();

                progressDict.AddOrUpdate("SubDirectoryCount", subDirs.Length);
                progressDict.AddOrUpdate("FileCount", files.Length);
                progressDict.AddOrUpdate("CopyStatus", "InProgress (Files)");
                ProgressTracker.UpdateProgress(progressDict);

                int subDirectoriesCopied = 0;
                int filesCopied = 0;

                // Copy all files first
                foreach (var file in files)
                {
                    string targetFilePath = Path.Combine(DestinationPath, file.Name);
                    // The child shares this tracker, so its TryCopy sets SubOperation to FileCopy
                    // and replaces the progress file with its own records.
                    var copyHandler = new CopyHandler(file.FullName, targetFilePath, Overwrite, VerifyCopy, ProgressTracker);
                    // A failed file is skipped rather than aborting the loop. The count checked at
                    // the end decides the overall result, and a file kept because it already
                    // existed counts as copied.
                    if (!copyHandler.TryCopy()) continue;
                    progressDict.AddOrUpdate("FilesCopied", ++filesCopied);
                }

                // Update progress with correct sub operation
                ProgressTracker.SubOperation = "DirectoryCopy";
                // The earlier line resets the label that the file copies changed, so this record
                // is tagged DirectoryCopy again.
                progressDict.AddOrUpdate("CopyStatus", "InProgress (Sub-directories)");
                ProgressTracker.UpdateProgress(progressDict);

                // Copy recursively
                if (recursive)
                {
                    foreach (var subDir in subDirs)
                    {
                        string newDestinationDir = Path.Combine(DestinationPath, subDir.Name);
                        var copyHandler = new CopyHandler(subDir.FullName, newDestinationDir, Overwrite, VerifyCopy, ProgressTracker);

                        // Each nested call writes its own records to the same progress file before
                        // control returns here.
                        if (!copyHandler.TryCopyDirectory(true)) continue;

                        progressDict.AddOrUpdate("SubDirectoriesCopied", ++subDirectoriesCopied);
                    }
                }

                // Ensure that all files/sub directories were copied correctly
                if (filesCopied == files.Length && (!recursive || subDirectoriesCopied == subDirs.Length))
                {
                    progressDict.AddOrUpdate("CopyStatus", "Complete");
                    ProgressTracker.UpdateProgress(progressDict);
                }
                else
                {
                    progressDict.AddOrUpdate("CopyStatus", "Failed");
                    ProgressTracker.UpdateProgress(progressDict);
                    return false;
                }
            }
            catch (Exception e)
            {
                ProgressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            return true;

        }
    }

}
