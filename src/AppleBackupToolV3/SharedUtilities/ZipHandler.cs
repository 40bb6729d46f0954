/*
 * Builds a zip archive from every file under a directory tree and reports progress through a
 * ProgressTracker. It validates its inputs, creates the output folder, then streams each file into
 * its own entry in 1 MB chunks. Two dictionaries take turns in the progress file: a per-file
 * record tagged ZippingFile after each chunk, and an archive-wide record tagged
 * ZipCreationFromDirectory after each file. Every failure writes an Error record and returns
 * false.
 */
using System.IO.Compression;

namespace SharedUtilities
{
    public class ZipHandler
    {
        public bool TryZipDirectory(string sourceDirectoryPath, string destinationPath, ProgressTracker progressTracker)
        {
            // Without a tracker there is nowhere to report, so this check returns without writing
            // anything.
            if (progressTracker == null) return false;
            if (string.IsNullOrEmpty(sourceDirectoryPath))
            {
                progressTracker.UpdateProgress("Error", "No source input directory was provided");
                return false;
            }
            if (string.IsNullOrEmpty(destinationPath))
            {
                progressTracker.UpdateProgress("Error", "No output path was provided");
                return false;
            }
            try
            {
                if (!Directory.Exists(sourceDirectoryPath)) 
                {
                    progressTracker.UpdateProgress("Error", $"Cannot create zip from directory, source path '{sourceDirectoryPath}' was invalid, or not accessible");
                    return false;
                }
            }
            catch (Exception e) 
            {
                progressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            try
            {
                // A root or a bare file name yields no folder, so such destinations are rejected
                // before the archive is opened.
                var outputDir = Path.GetDirectoryName(destinationPath) ?? "";
                if(string.IsNullOrEmpty(outputDir))
                {
                    progressTracker.UpdateProgress("Error", $"Could not create output directory for zip for given path '{destinationPath}'");
                    return false;
                }
                Directory.CreateDirectory(outputDir);
            }
            catch (Exception e) 
            {
                progressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
            try
            {
                // SearchOption.AllDirectories includes files in every nested folder, and the entry
                // names below keep their relative paths.
                var sourceFilePaths = Directory.EnumerateFiles(sourceDirectoryPath, "*", SearchOption.AllDirectories);
                long totalSizeBytes = sourceFilePaths.Sum(x => new FileInfo(x).Length);

                var createUpdateDict = new Dictionary<string, object>();
                var compressingUpdateDict = new Dictionary<string, object>();

                // Create mode makes a new file, so an existing file at destinationPath makes Open
                // throw, and the catch at the end reports it.
                using (var archive = ZipFile.Open(destinationPath, ZipArchiveMode.Create))
                {
                    progressTracker.SubOperation = "ZipCreationFromDirectory";

                    createUpdateDict.AddOrUpdate("SourcePath", sourceDirectoryPath);
                    createUpdateDict.AddOrUpdate("DestinationPath", destinationPath);
                    createUpdateDict.AddOrUpdate("TotalFileCount", sourceFilePaths.Count());
                    createUpdateDict.AddOrUpdate("ZipCreationStatus", "Preparing");
                    progressTracker.UpdateProgress(createUpdateDict);

                    int fileProcessedCount = 0;

                    foreach (var sourceFilePath in sourceFilePaths)
                    {
                        progressTracker.SubOperation = "ZippingFile";

                        // Example: with source "C:\data", the file "C:\data\a\b.txt" becomes the
                        // entry "a\b.txt".
                        string zipEntryName = Path.GetRelativePath(sourceDirectoryPath, sourceFilePath);

                        var entry = archive.CreateEntry(zipEntryName, CompressionLevel.Optimal);

                        using (var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var destinationStream = entry.Open())
                        {
                            byte[] buffer = new byte[1024 * 1024];
                            int bytesRead;
                            long copiedLength = 0;
                            while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                destinationStream.Write(buffer, 0, bytesRead);
                                copiedLength += bytesRead;
                                // The percentage here is for the current file only. An empty file
                                // writes no per-chunk record and goes straight to the archive-wide
                                // update.
                                double percentageComplete = ((double)copiedLength / sourceStream.Length) * 100;
                                progressTracker.SubOperation = "ZippingFile";
                                compressingUpdateDict.AddOrUpdate("SourcePath", sourceFilePath);
                                compressingUpdateDict.AddOrUpdate("ZipEntryName", zipEntryName);
                                compressingUpdateDict.AddOrUpdate("Length", new FileInfo(sourceFilePath).Length);
                                compressingUpdateDict.AddOrUpdate("Processed", copiedLength);
                                compressingUpdateDict.AddOrUpdate("PercentageComplete", $"{percentageComplete:f2}");
                                progressTracker.UpdateProgress(compressingUpdateDict);
                            }

                            progressTracker.SubOperation = "ZipCreationFromDirectory";
                            createUpdateDict.AddOrUpdate("SourcePath", sourceDirectoryPath);
                            createUpdateDict.AddOrUpdate("DestinationPath", destinationPath);
                            createUpdateDict.AddOrUpdate("TotalFileCount", sourceFilePaths.Count());
                            // Example: after the third of 8 files the record shows "3/8", a
                            // PercentageComplete of "37.50" and the status InProgress. Complete
                            // appears only after the eighth file.
                            createUpdateDict.AddOrUpdate("FilesProcessed", $"{++fileProcessedCount}/{sourceFilePaths.Count()}");
                            createUpdateDict.AddOrUpdate("ZipCreationStatus", fileProcessedCount == sourceFilePaths.Count() ? "Complete" : "InProgress");
                            createUpdateDict.AddOrUpdate("PercentageComplete", $"{((double)fileProcessedCount / sourceFilePaths.Count()) * 100:f2}");
                            progressTracker.UpdateProgress(createUpdateDict);
                        }
                    }

                }

                // The archive is finished when the using block disposes it, before this line
                // reports success.
                return true;
            }
            catch (Exception e)
            {
                progressTracker.UpdateProgress("Error", e.Message);
                return false;
            }
        }

    }
}
