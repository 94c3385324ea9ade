/*
 * Downloads, unpacks and stores files under Application.FOLDER for the emulator code, and reduces
 * downloaded manual pages to text. Archives come from a URL or from a cached package file. They
 * can be realigned, then unzipped or gunzipped, and are written out either as one named file or as
 * a tree of entries. Public helpers run their path arguments through GetValidFilePath and join
 * them to Application.FOLDER, so callers pass paths relative to that folder. Download_Manual turns
 * HTML into plain text with ExtractText and writes it as MANUAL_FILE, while Extract_Manual only
 * trims a file already on disk. Verify_File compares files with copies of the same relative path
 * under Application.FOLDER_.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using Ionic.Zip;
using ZipFile = Ionic.Zip.ZipFile;
using System.IO.Compression;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
    /// <summary>
    /// All members are static and hold no state of their own; they share only the folder paths read
    /// from Application and the MANUAL_FILE constant.
    /// </summary>
    public class Downloader
    {
        // ******************************************************************************
        // Name: Downloader
        // Desc: Functions for downloading and unzipping files from the internet
        // ******************************************************************************



        // The name of the stripped down manual file.
        public const string MANUAL_FILE = "Manual.txt";



        /// <summary>
        /// Runs the path through Text.Remove once for each of ':', '?' and the double quote, and
        /// returns the result. Every other method that takes a path or name calls this before
        /// combining it with Application.FOLDER.
        /// </summary>
        public static string GetValidFilePath(string path)
        {
            path = Text.Remove(path, ":");
            path = Text.Remove(path, "?");
            path = Text.Remove(path, "\"");
            return path;
        }



        /// <summary>
        /// Returns true only if the folder exists under Application.FOLDER after the call.
        /// Directory.CreateDirectory also creates any missing intermediate folders and does nothing
        /// if the folder is already there, so calling this twice is harmless.
        /// </summary>
        public static Boolean CreateProgramFolder(string folder)
        {
            folder = GetValidFilePath(folder);

            // The base folder itself is never created here; if Application.FOLDER is missing, the
            // method fails before touching anything.
            if (!Directory.Exists(Application.FOLDER)) return false;
            Directory.CreateDirectory(Path.Combine(Application.FOLDER, folder));
            return Directory.Exists(Path.Combine(Application.FOLDER, folder));
        }



        /// <summary>
        /// Deletes the folder and everything under it, because the second argument to
        /// Directory.Delete is true. Returns true when the folder is gone afterwards; a missing
        /// base folder gives false without deleting.
        /// </summary>
        private static Boolean RemoveProgramFolder(string folder)
        {
            folder = GetValidFilePath(folder);

            if (!Directory.Exists(Application.FOLDER)) return false;
            Directory.Delete(Path.Combine(Application.FOLDER, folder), true);
            return !Directory.Exists(Path.Combine(Application.FOLDER, folder));
        }



        /// <summary>
        /// Same sanitising and joining as CreateProgramFolder, but only checks; it does not require
        /// Application.FOLDER to exist first.
        /// </summary>
        public static Boolean ProgramFolderExist(string folder)
        {
            folder = GetValidFilePath(folder);
            return Directory.Exists(Path.Combine(Application.FOLDER, folder));
        }



        /// <summary>
        /// A zero-length file counts as missing, so a leftover empty file from a failed write is
        /// treated as not downloaded.
        /// </summary>
        public static Boolean FileExist(string file)
        {
            file = GetValidFilePath(file);

            // First check if the file exists.
            if (!File.Exists(Path.Combine(Application.FOLDER, file))) return false;

            // If the file exists, check if the file is empty
            // If the file is empty, then it actually doesn't exist.
            FileInfo fileInfo = new FileInfo(Path.Combine(Application.FOLDER, file));
            // The empty file is also deleted so the next download can recreate it; Save and
            // Download_ROM open their outputs with FileMode.CreateNew, which fails if the file is
            // already there.
            if (fileInfo.Length == 0)
            {
                try
                {
                    File.Delete(Path.Combine(Application.FOLDER, file));
                }
                catch (Exception) {}

                // Returns false even if the delete failed, since the exception is swallowed.
                return false;
            }
            return true;
        }



        /// <summary>
        /// Behaves the same as ProgramFolderExist: it sanitises the name and reports whether that
        /// directory exists under Application.FOLDER.
        /// </summary>
        public static Boolean FolderExist(string file)
        {
            file = GetValidFilePath(file);

            // Check if the folder exists.
            if (!Directory.Exists(Path.Combine(Application.FOLDER, file))) return false;
            return true;
        }



        /// <summary>
        /// Returns the contents of the only entry in a zip held in memory. If the archive has zero
        /// entries or more than one, nothing is extracted and an empty array is returned. Invalid
        /// zip data throws to the caller, because there is no catch here.
        /// </summary>
        public static byte[] UnZip(byte[] src)
        {
            // Write Zip Data to Memory Stream
            MemoryStream zipStream = new MemoryStream();
            // The whole byte array is copied into the stream and the position is rewound to 0, so
            // ZipFile.Read starts at the first byte.
            zipStream.Write(src, 0, src.Length);
            zipStream.Position = 0;

            // Read Zip Stream
            using(ZipFile zip = ZipFile.Read(zipStream))
            {
                ZipEntry zipFile = null;
                MemoryStream extractStream = new MemoryStream();
                // Only single-entry archives are extracted; with any other count zipFile stays
                // null.
                if (zip.Entries.Count == 1) zipFile = zip.Entries.ElementAt(0);
                if (zipFile != null) zipFile.Extract(extractStream);

                // Return the unzipped data
                byte[] dest = new byte[extractStream.Length];
                // GetBuffer can return an array longer than the data written, so exactly Length
                // bytes are copied out.
                Array.Copy(extractStream.GetBuffer(), dest, extractStream.Length);
                return dest;
            }
        }



        /// <summary>
        /// Decompresses gzip data held in memory, reading in 2048-byte chunks until Read returns 0.
        /// Any exception, such as data that is not gzip, makes the method return null instead of a
        /// partial result.
        /// </summary>
        public static byte[] UnGZip(byte[] src)
        {
            try
            {
                // Read the data stream.
                GZipStream gzipStream = new GZipStream(new MemoryStream(src), CompressionMode.Decompress);
                MemoryStream decompressStream = new MemoryStream();
                int nRead;
                byte[] data = new byte[2048];
                while ((nRead = gzipStream.Read(data, 0, data.Length)) > 0)
                {
                    decompressStream.Write(data, 0, nRead);
                }

                // Re-read the data-stream as an array.
                decompressStream.Position = 0;
                // The position is reset to 0 above so this single Read copies the whole
                // decompressed stream into an array of exactly its length.
                byte[] dest = new byte[decompressStream.Length];
                decompressStream.Read(dest, 0, dest.Length);

                return dest;
            }
            catch (Exception) { return null; }
        }



        /// <summary>
        /// Reads a file under Application.FOLDER, drops the first offset bytes and returns the
        /// rest. Any failure, including a missing file, returns null. An offset of 0 or below keeps
        /// the whole file; an offset at or past the file length gives an empty array.
        /// </summary>
        public static byte[] Load(string file, int offset)
        {
            file = GetValidFilePath(file);

            try
            {
                // Open input stream.
                FileStream fileStream = new FileStream(Path.Combine(Application.FOLDER, file), FileMode.Open, FileAccess.Read);
                if (fileStream == null) return null;

                // Read the data stream.
                int nRead = 0;
                byte[] data = new byte[4096];
                MemoryStream dataStream = new MemoryStream();
                while ((nRead = fileStream.Read(data, 0, data.Length)) > 0)
                {
                    // The skip is spread across 4096-byte chunks. For example, with offset 5000
                    // the first chunk of 4096 bytes is dropped and offset becomes 904, then the
                    // second chunk is written from index 904 onward.
                    if (offset > 0)
                    {
                            // When offset equals the chunk size, the whole chunk is skipped and
                            // offset reaches 0, so the next chunk is written in full.
                            if (offset >= nRead) offset -= nRead;
                            else
                            {
                                dataStream.Write(data, offset, nRead - offset);
                                offset = 0;
                            }
                        }
                        else dataStream.Write(data, 0, nRead);
                    }

                // Close input stream.
                fileStream.Close();

                // Re-read the data-stream as an array.
                byte[] dest = new byte[dataStream.Length];
                // The result is trimmed to the stream length, because GetBuffer may return a
                // larger array.
                Array.Copy(dataStream.GetBuffer(), dest, dataStream.Length);

                return dest;
            }
            catch (Exception) { return null; }
        }



        public static Boolean Save(string file, byte[] content)
        {
            file = GetValidFilePath(file);

            // FileMode.CreateNew makes this fail, returning false, if the file already exists, so
            // Save never overwrites. A null content or a missing folder also ends in false through
            // the catch.
            try
            {
                // Open output stream.
                FileStream fileStream = new FileStream(Path.Combine(Application.FOLDER, file), FileMode.CreateNew);
                if (fileStream == null) return false;

                // Save the data stream.             
                fileStream.Write(content, 0, content.Length);

                // Close output stream.
                fileStream.Close();

                // Success
                return true;
            }
            catch (Exception) { }

            // Failure
            return false;
        }



        /// <summary>
        /// Fetches an archive or file into destFolder under Application.FOLDER and returns true on
        /// success. A srcFile ending in '*' selects tree mode, which extracts many zip entries. Any
        /// other srcFile writes one file named destFile, either raw, gunzipped or taken from a zip
        /// depending on decompress and sourceURL. fix realigns zip data that has leading bytes
        /// before its first entry.
        /// </summary>
        public static Boolean Download_ROM(string sourceURL, string destFolder, string package, string srcFile, string destFile, Boolean decompress, Boolean fix)
        {
            destFolder = GetValidFilePath(destFolder);

            // In tree mode, the check below returns true early only when a file, not a folder,
            // exists at the destination folder path.
            if (srcFile.EndsWith("*"))
            {
                // Don't overwrite
                if (File.Exists(Path.Combine(Application.FOLDER, destFolder))) return true;

                // Create file path
                if (!CreateProgramFolder(destFolder)) return false;
                // Holds only the output files that did not exist before this call, so the cleanup
                // after a failure never deletes files that were already present.
                List<string> extracted = new List<string>();

                try
                {
                    // Open input stream
                    byte[] preloader_data = new byte[65536];
                    Stream stream_data = null;
                    WebRequest request = WebRequest.Create(sourceURL);
                    WebResponse response = request.GetResponse();
                    stream_data = response.GetResponseStream();

                    // Read the data from the input stream until there is no more data.
                    int nRead;
                    // nProgress counts downloaded bytes; an empty response skips extraction, falls
                    // through and returns false.
                    int nProgress = 0;
                    MemoryStream dataStream = new MemoryStream();
                    while ((nRead = stream_data.Read(preloader_data, 0, preloader_data.Length)) > 0)
                    {
                        dataStream.Write(preloader_data, 0, nRead);
                        nProgress += nRead;
                    }
                    if (nProgress > 0)
                    {
                        // Check for false zip
                        dataStream.Position = 0;
                        // When fix is set, the data is scanned for a fixed four-byte value and
                        // everything before its first match is dropped. If no match is found
                        // before the last four bytes, the stream is left wherever the scan stopped
                        // and only the bytes from there are kept.
                        if (fix)
                        {
                            // Fix some false zips
                            int _at = 0;
                            byte[] bid = new byte[4];
                            while (_at + 4 < dataStream.Length)
                            {
                                dataStream.Read(bid, 0, 4);
                                // On a match the stream is rewound to the start of the four bytes,
                                // so the copy below begins with them.
                                if ((bid[0] == 80) && (bid[1] == 75) && (bid[2] == 3) && (bid[3] == 4))
                                {
                                    dataStream.Position = _at;
                                    break;
                                }
                                // Moves to one byte past the start of this read, so the window
                                // slides one byte at a time. For
                                // example, a signature at offset 3 is found on the fourth
                                // iteration, and the stream is rewound to 3.
                                dataStream.Position = ++_at;
                            }

                            // Set the new.
                            MemoryStream fixDataStream = new MemoryStream();
                            while ((nRead = dataStream.Read(preloader_data, 0, preloader_data.Length)) > 0)
                                fixDataStream.Write(preloader_data, 0, nRead);

                            // The realigned copy replaces dataStream and is rewound so
                            // ZipFile.Read sees it from byte 0.
                            dataStream = fixDataStream;
                            dataStream.Position = 0;
                        }

                        // Read Zip Stream
                        using (ZipFile zip = ZipFile.Read(dataStream))
                        {
                            // A common root folder is detected when the first entry is a directory
                            // and every later entry name starts with it; its prefix is then
                            // stripped from all output names. An empty archive makes ElementAt(0)
                            // throw, which the outer catch turns into a false result.
                            string zipFolder = (zip.Entries.ElementAt(0).IsDirectory) ? zip.Entries.ElementAt(0).FileName : null;
                            for (int u = 1; u < zip.Entries.Count; u++)
                            {
                                // sometimes there are multiple folders in the base, signal with a null
                                if ((zipFolder != null) && (!zip.Entries.ElementAt(u).FileName.StartsWith(zipFolder)))
                                    zipFolder = null;
                            }

                            // sometimes there are no folders in the base, signal with a null
                            if ((zipFolder == null) && (!srcFile.Equals("*")))
                                zipFolder = srcFile.Substring(0, srcFile.Length - 1);

                            for (int u = 0; u < zip.Entries.Count; u++)
                            {
                                string entryFile = zip.Entries.ElementAt(u).FileName;

                                // Check folder
                                if (zipFolder != null)
                                {
                                    // Entries outside the chosen prefix are skipped, and the
                                    // prefix is cut off so output paths are relative to it.
                                    if (!entryFile.StartsWith(zipFolder)) continue;
                                    entryFile = entryFile.Substring(zipFolder.Length);
                                }

                                if (!zip.Entries.ElementAt(u).IsDirectory)
                                {
                                    // Keep extracted entries inside the destination folder.
                                    string outFolder = Path.Combine(Application.FOLDER, destFolder);
                                    // For per-entry output names, IsInsideFolder drops any entry
                                    // whose name would resolve outside outFolder, for example one
                                    // containing "../".
                                    if (destFile.Equals("*") && !IsInsideFolder(outFolder, Path.Combine(outFolder, entryFile)))
                                        continue;

                                    // Write the file.
                                    string outFile = Path.Combine(outFolder, destFile.Equals("*") ? entryFile : destFile);
                                    // The file is recorded before it is opened, so if opening or
                                    // extracting fails the cleanup still removes it.
                                    if (!File.Exists(outFile)) extracted.Add(outFile);
                                    // With destFile "*", each entry gets its own new file, and
                                    // CreateNew throws if it already exists. With a fixed
                                    // destFile, every matching entry is appended into that single
                                    // file, in archive order.
                                    FileStream outStream = (destFile.Equals("*"))
                                        ? new FileStream(outFile, FileMode.CreateNew)
                                        : new FileStream(outFile, FileMode.Append);
                                    // Close output stream.
                                    try { zip.Entries.ElementAt(u).Extract(outStream); }
                                    finally { outStream.Close(); }
                                }
                            }
                        }
                        // True is returned once the archive has been walked, even if no entry
                        // matched the filter.
                        return true;
                    }
                }
                catch (Exception e) { Console.WriteLine(e.Message); }

                // Removes the files this call extracted, so a retry can create them again. Any
                // failure is swallowed.
                foreach (string file in extracted)
                    try { File.Delete(file); }
                    catch (Exception) { }
            }
            else
            {
                // In single-file mode, destFile is sanitised here because it is used as a file
                // name; in tree mode it is only compared with "*".
                destFile = GetValidFilePath(destFile);

                // Create file path
                if (!CreateProgramFolder(destFolder)) return false;

                // The output is opened with CreateNew outside the try, so an existing destination
                // file raises an IOException that reaches the caller instead of being turned into
                // false.
                FileStream outStream = new FileStream(Path.Combine(Path.Combine(Application.FOLDER, destFolder), destFile), FileMode.CreateNew);

                try
                {
                    // Open input stream
                    byte[] preloader_data = new byte[65536];
                    // If package names a file in the parent of destFolder, it is read instead of
                    // downloading. The parent is the part of destFolder before its last '/'; for
                    // example "Atari/Game" looks in Application.FOLDER/Atari. A destFolder without
                    // '/' makes Substring throw, which the catch turns into false.
                    Stream stream_data = null;

                    // Read Package.
                    if ((package != null) && File.Exists(Path.Combine(Path.Combine(Application.FOLDER, destFolder.Substring(0, destFolder.LastIndexOf("/"))), package)))
                        stream_data = new FileStream(Path.Combine(Path.Combine(Application.FOLDER, destFolder.Substring(0, destFolder.LastIndexOf("/"))), package), FileMode.Open, FileAccess.Read);
                    else
                    {
                        // Without a cached package, the data comes from sourceURL through
                        // WebRequest.
                        WebRequest request = WebRequest.Create(sourceURL);
                        WebResponse response = request.GetResponse();
                        stream_data = response.GetResponseStream();
                    }
                    // Read the data from the input stream until there is no more data.
                    int nRead = 0;
                    int nProgress = 0;
                    // Compressed input is buffered fully in memory first, so it can be saved as a
                    // package and then read again for decompression.
                    if (decompress)
                    {
                        MemoryStream dataStream = new MemoryStream();
                        while ((nRead = stream_data.Read(preloader_data, 0, preloader_data.Length)) > 0)
                        {
                            dataStream.Write(preloader_data, 0, nRead);
                            nProgress += nRead;
                        }
                        stream_data.Close();
                        // A package copy is written only when a package name is given and no file
                        // of that name exists yet, so a download fills the cache once and later
                        // calls read from it.
                        if (nProgress > 0)
                        {
                            // Keep a copy of the package
                            if ((package != null) && (package.Length > 0) && !File.Exists(Path.Combine(Path.Combine(Application.FOLDER, destFolder.Substring(0, destFolder.LastIndexOf("/"))), package)))
                            {
                                // Save
                                dataStream.Seek(0, SeekOrigin.Begin);
                                // CreateNew is used, but the File.Exists check above means this
                                // normally does not collide with an existing package.
                                FileStream packageStream = new FileStream(Path.Combine(Path.Combine(Application.FOLDER, destFolder.Substring(0, destFolder.LastIndexOf("/"))), package), FileMode.CreateNew);
                                while ((nRead = dataStream.Read(preloader_data, 0, preloader_data.Length)) > 0)
                                    packageStream.Write(preloader_data, 0, nRead);
                                packageStream.Close();
                            }

                            dataStream.Position = 0;
                            // The gzip or zip choice depends only on whether sourceURL ends in
                            // ".gz", even when the data was read from a cached package.
                            if ((sourceURL != null) && sourceURL.EndsWith(".gz"))
                            {
                                GZipStream gzip = new GZipStream(dataStream, CompressionMode.Decompress);
                                while ((nRead = gzip.Read(preloader_data, 0, preloader_data.Length)) > 0) outStream.Write(preloader_data, 0, nRead);
                                // The output position is used as the count of bytes written; if
                                // nothing was decompressed, the stream is closed, the empty file
                                // is deleted below and false is returned.
                                if (outStream.Position > 0)
                                {
                                    outStream.Close();
                                    return true;
                                }
                                outStream.Close();
                            }
                            else
                            {
                                // Same realignment as in tree mode: the leading bytes before the
                                // first match of the four-byte value are dropped, and the stream
                                // is rewound.
                                if (fix)
                                {
                                    // Fix false zips
                                    int _at = 0;
                                    byte[] bid = new byte[4];
                                    while (_at + 4 < dataStream.Length)
                                    {
                                        dataStream.Read(bid, 0, 4);
                                        if ((bid[0] == 80) && (bid[1] == 75) && (bid[2] == 3) && (bid[3] == 4))
                                        {
                                            dataStream.Position = _at;
                                            break;
                                        }
                                        dataStream.Position = ++_at;
                                    }

                                    // Set the new.
                                    MemoryStream fixDataStream = new MemoryStream();
                                    while ((nRead = dataStream.Read(preloader_data, 0, preloader_data.Length)) > 0)
                                        fixDataStream.Write(preloader_data, 0, nRead);

                                    dataStream = fixDataStream;
                                    dataStream.Position = 0;
                                }
                                using (ZipFile zip = ZipFile.Read(dataStream))
                                {
                                    ZipEntry zipFile = null;
                                    // An archive with one entry is taken as is. Otherwise the
                                    // entry is picked by the loop below, and if none is picked,
                                    // nothing is extracted and the method fails.
                                    if (zip.Entries.Count == 1) zipFile = zip.Entries.ElementAt(0);
                                    else
                                    {
                                        for (int u = 0; u < zip.Entries.Count; u++)
                                        {
                                            string entryFile = zip.Entries.ElementAt(u).FileName.ToLower();
                                            // When srcFile is given, only an entry whose name
                                            // matches it, ignoring case, is accepted. The loop
                                            // either continues or breaks here, so the bin/rom
                                            // fallback below is never reached.
                                            if ((srcFile != null) && (srcFile.Length > 0))
                                            {
                                                if (!entryFile.ToLower().Equals(srcFile.ToLower())) continue;
                                                zipFile = zip.Entries.ElementAt(u);
                                                break;
                                            }
                                            // With no srcFile, the first entry whose lower-cased
                                            // name ends in "bin" or "rom" is chosen, for example
                                            // "game.BIN".
                                            if (entryFile.EndsWith("bin") || entryFile.EndsWith("rom"))
                                            {
                                                zipFile = zip.Entries.ElementAt(u);
                                                break;
                                            }
                                        }
                                    }
                                    if (zipFile != null) zipFile.Extract(outStream);
                                }
                                // Success means at least one byte was extracted into the output
                                // file.
                                if (outStream.Position > 0)
                                {
                                    outStream.Close();
                                    return true;
                                }
                                outStream.Close();
                            }
                        }
                    }
                    else
                    {
                        // No decompress
                        while ((nRead = stream_data.Read(preloader_data, 0, preloader_data.Length)) > 0)
                        {
                            outStream.Write(preloader_data, 0, nRead);
                            nProgress += nRead;
                        }
                        stream_data.Close();
                        // After a raw copy, the start of the file is read back to reject an HTML
                        // page that was saved in place of the real file.
                        if (nProgress > 0)
                        {
                            // Check for HTML page
                            outStream.Position = 0;
                            StreamReader htmlStream = new StreamReader(outStream);
                            char[] html = new char[128];
                            // At most the first 128 characters are checked; any unused slots in
                            // the char array stay '\0' and do not affect the search.
                            htmlStream.Read(html, 0, nProgress < 128 ? nProgress : 128);
                            string htmlText = new string(html).ToLower();
                            // Setting nProgress to 0 marks the download as failed, so the file is
                            // closed, false is returned and the file is deleted below.
                            if (htmlText.LastIndexOf("<html") != -1)
                            {
                                nProgress = 0;
                                Console.WriteLine("HTML file detected");
                            }
                        }

                        // Close the file and return success/fail
                        outStream.Close();
                        // Any path that reaches past here has failed, so the partial or empty
                        // destination file is removed before false is returned.
                        if (nProgress > 0) return true;
                    }
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);
                    outStream.Close();
                }
                if (File.Exists(Path.Combine(Path.Combine(Application.FOLDER, destFolder), destFile)))
                {
                    try { File.Delete(Path.Combine(Path.Combine(Application.FOLDER, destFolder), destFile)); }
                    catch (Exception) { }
                }
            }
            return false;
        }


        /// <summary>
        /// Reports whether path resolves to a location inside folder. Both are turned into full
        /// paths first, so ".." segments are resolved before the comparison.
        /// </summary>
        private static Boolean IsInsideFolder(string folder, string path)
        {
            // A trailing separator is appended to the base, so a sibling like "Games2" is not
            // counted as inside "Games".
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case; for example "C:\A\Games\x.rom" is inside "c:\a\games".
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Downloads a page, reduces it to text with ExtractText, limits it to maxLen characters
        /// when maxLen is not negative, and writes it as MANUAL_FILE in destFolder. The folder is
        /// not created here, so a missing folder makes the writer throw and the method return
        /// false.
        /// </summary>
        public static Boolean Download_Manual(string sourceURL, string destFolder, string start, string end, int maxLen)
        {
            destFolder = GetValidFilePath(destFolder);

            try
            {
                // Open the input stream
                WebRequest request = WebRequest.Create(sourceURL);
                WebResponse response = request.GetResponse();
                Stream stream_data = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream_data);

                // Get and validate the message        
                string text = ExtractText(reader.ReadToEnd(), start, end);
                if (text == null) return false;
                // A maxLen of -1 means no limit; for example, maxLen 5000 keeps characters 0 to
                // 4999.
                if ((maxLen > -1) && (text.Length > maxLen)) text = text.Substring(0, maxLen);

                // Open the output stream
                StreamWriter writer = new StreamWriter(Path.Combine(Path.Combine(Application.FOLDER, destFolder), MANUAL_FILE));

                // Write stream and close
                writer.Write(text);
                writer.Close();

                // Success
                return true;
            }
            catch (Exception e) { Console.WriteLine(e.Message); }

            return false;
        }



        /// <summary>
        /// Rewrites a file already under Application.FOLDER, keeping only the part from the start
        /// marker through the end marker, after first cutting it to maxLen characters. The file is
        /// read, deleted and then written again through Save.
        /// </summary>
        public static Boolean Extract_Manual(string filePath, string start, string end, int maxLen)
        {
            filePath = GetValidFilePath(filePath);

            byte[] fileData = Load(filePath, 0);
            // The delete must happen before Save, because Save uses CreateNew and fails if the old
            // file is still present.
            File.Delete(Path.Combine(Application.FOLDER, filePath));

            // Sometimes the file doesn't get deleted fast enough, so we do our best to make sure it's been delete
            if (File.Exists(Path.Combine(Application.FOLDER, filePath))) Thread.Sleep(1000);
            if (File.Exists(Path.Combine(Application.FOLDER, filePath))) Thread.Sleep(1000);

            if (fileData == null) return false;

            // Extract text from HTML
            string text = Encoding.ASCII.GetString(fileData, 0, fileData.Length);
            // Here the length cut happens before the marker trimming, so a marker beyond maxLen is
            // not found and that trim is skipped. In Download_Manual the cut comes after
            // extraction.
            if ((maxLen > -1) && (text.Length > maxLen)) text = text.Substring(0, maxLen);
            if (start != null && start.Length > 0 && text.IndexOf(start) != -1) text = text.Substring(text.IndexOf(start));
            // The end marker itself is kept. Encoding.ASCII replaces any byte above 127 with '?'
            // both when decoding and when writing back through Save.
            if (end != null && end.Length > 0 && text.IndexOf(end) != -1) text = text.Substring(0, text.IndexOf(end) + end.Length);

            // Write the extracted text.
            return Save(filePath, Encoding.ASCII.GetBytes(text));
        }



        /// <summary>
        /// Turns an HTML page into plain text in fixed stages: cut to the body, trim to the start
        /// and end markers, drop header blocks, comments, links and scripts, strip formatting tags,
        /// convert breaks and entities, then collapse blank space. The stages work by plain text
        /// matching through the Text helpers, so their order decides the result.
        /// </summary>
        private static string ExtractText(string html, string start, string end)
        {
                // Cut it down just to the body
                int iA = html.LastIndexOf("<body");
                int iB = html.LastIndexOf("<BODY");
                // With no body tag, only the marker trimming is done here. Otherwise the later of
                // the lower-case and upper-case "<body" occurrences is used.
                if ((iA == -1) && (iB == -1))
                {
                    if (start != null && start.Length > 0 && html.IndexOf(start) != -1) html = html.Substring(html.IndexOf(start));
                    if (end != null && end.Length > 0 && html.IndexOf(end) != -1) html = html.Substring(0, html.IndexOf(end) + end.Length);
                }
                else if (iA > iB)
                {
                    // Skips past the '>' that closes the body tag. For "<body class=x>Hi</body>",
                    // iA becomes 14 and jA is 16, so the result is "Hi".
                    iA = html.IndexOf(">", iA + 5) + 1;
                    int jA = html.IndexOf("</body>", iA);
                    int jB = html.IndexOf("</BODY>", iA);
                    if ((jA == -1) && (jB == -1)) jA = html.Length;
                    // A lower-case closing tag wins if present. If neither closing tag is found,
                    // everything to the end of the page is kept.
                    if (jA != -1) html = html.Substring(iA, jA - iA); else html = html.Substring(iA, jB - iA);
                }
                else
                {
                    iB = html.IndexOf(">", iB + 5) + 1;
                    int jA = html.IndexOf("</body>", iB);
                    int jB = html.IndexOf("</BODY>", iB);
                    if ((jA == -1) && (jB == -1)) jA = html.Length;
                    if (jA != -1) html = html.Substring(iB, jA - iB); else html = html.Substring(iB, jB - iB);
                }

                html = Text.RemoveTags(html, "b");

                // Cut down to the start and end markers
                if (start != null && start.Length > 0 && html.IndexOf(start) != -1) html = html.Substring(html.IndexOf(start));
                if (end != null && end.Length > 0 && html.IndexOf(end) != -1) html = html.Substring(0, html.IndexOf(end) + end.Length);

                // Clear out title headers
                html = Text.RemoveFrom(html, "<title>Untitled", true, 0);
                // The offset given to these RemoveFrom calls is the text length minus 400, floored
                // at 0; for example, a 1000-character text gives 600.
                int _i = html.Length - 400;
                if (_i < 0) _i = 0;
                html = Text.RemoveFrom(html, "<hr>", true, _i);
                html = Text.RemoveFrom(html, "<HR>", true, _i);
                html = Text.RemoveFrom(html, "<hr/>", true, _i);
                html = Text.RemoveFrom(html, "<HR/>", true, _i);
                html = Text.RemoveFrom(html, "<h1 ", true, _i);
                html = Text.RemoveFrom(html, "<H1 ", true, _i);
                html = Text.RemoveFrom(html, "<h2 ", true, _i);
                html = Text.RemoveFrom(html, "<H2 ", true, _i);
                html = Text.RemoveFrom(html, "<h3 ", true, _i);
                html = Text.RemoveFrom(html, "<H3 ", true, _i);
                html = Text.RemoveFrom(html, "<h4 ", true, _i);
                html = Text.RemoveFrom(html, "<H4 ", true, _i);
                html = Text.RemoveFrom(html, "<h5 ", true, _i);
                html = Text.RemoveFrom(html, "<H5 ", true, _i);

            // Clear out comments
            html = Text.RemoveBetween(html, "<!--", "-->", true);
            html = Text.RemoveBetween(html, "<![", "]>", true);
            html = Text.RemoveBetween(html, "<!DOCTYPE", ">", true);


            // Remove ALL x Links
            html = Text.RemoveBetween(html, "<a ", ">", true);
            // The "<a " removals run after the comment removals, and opening link tags are handled
            // before whole link elements.
            html = Text.RemoveBetween(html, "<a ", "</a>", true);
            html = Text.RemoveBetween(html, "<script ", "</script>", true);
            html = Text.RemoveBetween(html, "<applet ", "</applet>", true);

            // Pad tables so the tabs convert
            html = Text.RemoveBetween(html, "<tr>", "<td", false);

            // Clean up table data.
            html = Text.ReplaceInside(html, "<td>", "</td>", "\n", "");
            // Newlines and then tabs inside table cells are removed, so each cell stays on one
            // line before cell tags are turned into tabs below.
            html = Text.ReplaceInside(html, "<td>", "</td>", "\t", "");

            // Clean up newlines
            html = Text.ReplaceInside(html, "<p>", "</p>", "\r\n", " ");
            // Line breaks inside paragraphs become spaces, for both tag cases and for paragraphs
            // with or without attributes.
            html = Text.ReplaceInside(html, "<p ", "</p>", "\r\n", " ");
            html = Text.ReplaceInside(html, "<P>", "</P>", "\r\n", " ");
            html = Text.ReplaceInside(html, "<P ", "</P>", "\r\n", " ");

            // Remove Tags
            html = Text.RemoveTags(html, "form");
            html = Text.RemoveTags(html, "input");
            html = Text.RemoveTags(html, "font");
            html = Text.RemoveTags(html, "big");
            html = Text.RemoveTags(html, "strong");
            html = Text.RemoveTags(html, "caption");
            html = Text.RemoveTags(html, "small");
            html = Text.RemoveTags(html, "title");
            html = Text.RemoveTags(html, "center");
            html = Text.RemoveTags(html, "code");
            html = Text.RemoveTags(html, "ins");
            html = Text.RemoveTags(html, "h1");
            html = Text.RemoveTags(html, "h2");
            html = Text.RemoveTags(html, "h3");
            html = Text.RemoveTags(html, "h4");
            html = Text.RemoveTags(html, "h5");
            html = Text.RemoveTags(html, "h6");
            html = Text.RemoveTags(html, "left");
            html = Text.RemoveTags(html, "right");
            html = Text.RemoveTags(html, "sup");
            html = Text.RemoveTags(html, "a");
            html = Text.RemoveTags(html, "img");
            html = Text.RemoveTags(html, "b");
            html = Text.RemoveTags(html, "i");
            html = Text.RemoveTags(html, "u");
            html = Text.RemoveTags(html, "dd");
            html = Text.RemoveTags(html, "o:p");
            html = Text.RemoveTags(html, "p");
            html = Text.RemoveTags(html, "cite");
            html = Text.RemoveTags(html, "pre");
            html = Text.RemoveTags(html, "hr");
            html = Text.RemoveTags(html, "ul");
            html = Text.RemoveTags(html, "ol");
            html = Text.RemoveTags(html, "dl");
            html = Text.RemoveTags(html, "dt");
            // List items are replaced with "- " so items stay visible as bullet lines in the
            // output.
            html = Text.RemoveTags(html, "li", "- ", false);
            html = Text.RemoveTags(html, "tt");
            html = Text.RemoveTags(html, "blockquote");
            html = Text.RemoveTags(html, "option");
            html = Text.RemoveTags(html, "div");
            html = Text.RemoveTags(html, "span");
            html = Text.RemoveTags(html, "section");
            html = Text.RemoveTags(html, "header");
            html = Text.RemoveTags(html, "em");
            html = Text.RemoveTags(html, "noscript");
            html = Text.RemoveTags(html, "article");
            html = Text.RemoveTags(html, "aside");
            html = Text.RemoveTags(html, "table", true);
            html = Text.RemoveTags(html, "tbody");
            html = Text.RemoveTags(html, "th");
            html = Text.RemoveTags(html, "tr");
            // Table cells become tab characters, which the tab-collapsing steps at the end then
            // shorten.
            html = Text.RemoveTags(html, "td", "\t", true);
            html = Text.Remove(html, "<td/>");
            html = Text.Remove(html, "<TD/>");

            // Little things that get overlooked
            html = Text.Replace(html, "<br>\r\n", "<br>");
            html = Text.Replace(html, "<BR>\r\n", "<BR>");
            html = Text.Replace(html, "<br/>\r\n", "<br/>");
            html = Text.Replace(html, "<BR/>\r\n", "<BR/>");
            html = Text.Replace(html, "<br>", "\r\n");
            html = Text.Replace(html, "<BR>", "\r\n");
            html = Text.Replace(html, "<br/>", "\r\n");
            html = Text.Replace(html, "</br>", "\r\n");
            html = Text.Replace(html, "<BR/>", "\r\n");
            html = Text.Replace(html, "<br />", "\r\n");
            html = Text.Replace(html, "<BR />", "\r\n");            
            html = Text.Replace(html, "<br clear=\"left\">", "\r\n");
            html = Text.Replace(html, "<br clear='all' />", "\r\n");
            html = Text.Replace(html, "<br clear=\"all\">", "\r\n");
            html = Text.Replace(html, "<br clear=\"all\" />", "\r\n");
            html = Text.Replace(html, "<br clear=all>", "\r\n");
            html = Text.Replace(html, "<br clear=ALL>", "\r\n");
            html = Text.Replace(html, "<BR CLEAR=ALL>", "\r\n");
            html = Text.Replace(html, "<BR CLEAR=\"ALL\">", "\r\n");
            html = Text.Replace(html, "&quot;", "'");
            html = Text.Replace(html, "&rsquo;", "'");
            html = Text.Replace(html, "&lsquo;", "'");
            html = Text.Replace(html, "&gt;", ">");
            html = Text.Replace(html, "&lt;", "<");
            // "&amp;" is decoded after "&gt;" and "&lt;", so "&amp;lt;" ends as the literal "&lt;"
            // instead of being decoded twice into "<".
            html = Text.Replace(html, "&amp;", "&");
            html = Text.Replace(html, "&pound;", "£");
            html = Text.Replace(html, "&nbsp;", " ");
            // The form without a semicolon runs after the full entity, so "&nbsp;" is never left
            // as " ;".
            html = Text.Replace(html, "&nbsp", " ");
            // Numeric character references starting with "&#" are passed to Text.CreateChar after
            // the named entities have been handled.
            html = Text.CreateChar(html, "&#");
            html = Text.Replace(html, "<hr/>", "\r\n");
            html = Text.Replace(html, "<HR/>", "\r\n");
            html = Text.Replace(html, "[edit]", "\r\n");
            html = Text.Replace(html, "<br style=\"font-family: monospace;\">", "\r\n");

            // Clean up the fluff
            html = Text.Replace(html, " \t ", " ");
            // Lines holding only 1 to 10 spaces are emptied, then runs of four or three line
            // breaks are shortened to two. The same is done for bare "\n" line endings.
            html = Text.Replace(html, "\r\n \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n  \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n   \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n    \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n     \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n      \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n       \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n        \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n         \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n          \r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n\r\n\r\n\r\n", "\r\n\r\n");
            html = Text.Replace(html, "\r\n\r\n\r\n", "\r\n\r\n");
            html = Text.Replace(html, "\n \n", "\n\n");
            html = Text.Replace(html, "\n  \n", "\n\n");
            html = Text.Replace(html, "\n   \n", "\n\n");
            html = Text.Replace(html, "\n    \n", "\n\n");
            html = Text.Replace(html, "\n     \n", "\n\n");
            html = Text.Replace(html, "\n      \n", "\n\n");
            html = Text.Replace(html, "\n       \n", "\n\n");
            html = Text.Replace(html, "\n        \n", "\n\n");
            html = Text.Replace(html, "\n         \n", "\n\n");
            html = Text.Replace(html, "\n          \n", "\n\n");
            html = Text.Replace(html, "\n\n\n\n", "\n\n");
            html = Text.Replace(html, "\n\n\n", "\n\n");
            // Tab runs are shortened step by step, going from six to five, five to four and four
            // to three, in that order within one pass.
            html = Text.Replace(html, "\t\t\t\t\t\t", "\t\t\t\t\t");
            html = Text.Replace(html, "\t\t\t\t\t", "\t\t\t\t");
            html = Text.Replace(html, "\t\t\t\t", "\t\t\t");
            html = Text.Replace(html, "-          ", "- ");

            // Remove any and all odd characters that didn't come through properly
            for (int i = 0; i < html.Length; i++)
            {
                // U+FFFD, the Unicode replacement character, becomes a space. The string length
                // does not change, so index i stays valid as the loop continues.
                if (html[i] == '\uFFFD')
                    html = (i > 0 ? html.Substring(0, i) : "") + " " + (i < html.Length - 1 ? html.Substring(i + 1) : "");
            }

            return html;
        }



        /// <summary>
        /// Returns true only if each listed file under Application.FOLDER matches the file with the
        /// same relative path under Application.FOLDER_ byte for byte. Any read failure or
        /// difference returns false immediately.
        /// </summary>
        public static Boolean Verify_File(string file)
        {
            file = GetValidFilePath(file);

            string[] fileList = { file };
            if (file.EndsWith("/*"))
            {
                file = file.Substring(0, file.Length - 2);
                try
                {
                    fileList = Directory.GetFiles(Path.Combine(Application.FOLDER, file), "*.*");
                    // Removes the Application.FOLDER prefix plus one separator character, so each
                    // entry becomes a relative path that can be joined to either base folder.
                    for (int kx = 0; kx < fileList.Length; kx++)
                        fileList[kx] = fileList[kx].Substring(Application.FOLDER.Length + 1);
                }
                catch (Exception) {
                    return false;
                }
            }

            for (int ix = 0; ix < fileList.Length; ix++)
            {
                // Load the file and compare.
                byte[] data = null;
                byte[] src = null;

                // Try to load both copies of the file.
                try
                {
                    FileStream fileStream_1 = new FileStream(Path.Combine(Application.FOLDER, fileList[ix]), FileMode.Open, FileAccess.Read);
                    if (fileStream_1 == null) return false;

                    // Read the data stream.
                    int nRead_1 = 0;
                    byte[] dataRead_1 = new byte[4096];
                    MemoryStream dataStream_1 = new MemoryStream();
                    while ((nRead_1 = fileStream_1.Read(dataRead_1, 0, dataRead_1.Length)) > 0)
                        dataStream_1.Write(dataRead_1, 0, nRead_1);

                    // Close input stream.
                    fileStream_1.Close();

                    // Re-read the data-stream as an array.
                    data = new byte[dataStream_1.Length];
                    Array.Copy(dataStream_1.GetBuffer(), data, dataStream_1.Length);
                }
                catch (Exception) {
                    return false;
                }
                try
                {
                    // The second copy of each file is read the same way as the first, but from
                    // Application.FOLDER_.
                    FileStream fileStream_2 = new FileStream(Path.Combine(Application.FOLDER_, fileList[ix]), FileMode.Open, FileAccess.Read);
                    if (fileStream_2 == null) return false;

                    // Read the data stream.
                    int nRead_2 = 0;
                    byte[] dataRead_2 = new byte[4096];
                    MemoryStream dataStream_2 = new MemoryStream();
                    while ((nRead_2 = fileStream_2.Read(dataRead_2, 0, dataRead_2.Length)) > 0)
                        dataStream_2.Write(dataRead_2, 0, nRead_2);

                    // Close input stream.
                    fileStream_2.Close();

                    // Re-read the data-stream as an array.
                    src = new byte[dataStream_2.Length];
                    Array.Copy(dataStream_2.GetBuffer(), src, dataStream_2.Length);
                }
                catch (Exception) {
                    return false;
                }

                // Files of different sizes don't match
                if (data.Length != src.Length) return false;

                // Compare the files.
                for (int i = 0; i < data.Length; i++)
                    if (data[i] != src[i]) return false;
            }
            return true;
        }
    }
}
