/*
 * Converts video files into encrypted HLS playlists by running an external ffmpeg executable,
 * either on one file or on a whole folder tree that is mirrored into a destination folder. For
 * each media file it makes an output folder named after the file, writes fifteen random key files
 * and a key info file naming the first of them, then runs ffmpeg with periodic rekeying. While
 * ffmpeg runs, a timer rewrites that key info file every three seconds to name a randomly chosen
 * key. KeyFileNames is the state these steps share, so key files must exist before the key info
 * file and the timer use them. Errors are logged and not rethrown.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using log4net;
using System.Reflection;

namespace EncryptionLibs
{
    public class Encryption
    {
        private string SourceFolder;
        private string DestinationFolder;
        private string KeyInfoFile;
        private string FfmpegPath;
        private string InputFilePath;
        private System.Threading.Timer timer;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only stores settings and configures logging; every construction calls Logger.Setup
        /// again.
        /// </summary>
        public Encryption(string sourceFolder, string destinationFolder, string keyInfoFile, string ffmpegPath, string inputFilePath)
        {
            this.SourceFolder = sourceFolder;
            this.DestinationFolder = destinationFolder;
            this.KeyInfoFile = keyInfoFile;
            this.FfmpegPath = ffmpegPath;
            this.InputFilePath = inputFilePath;
            Logger.Setup("debug.log");
        }

        private static string[] mediaExtensions = new[] { ".FLV", ".M4V", ".AVI", ".MP4", ".WMV" };
        private static bool IsMediaFile(string path)
        {
            try
            {
                // Matching is case-insensitive through upper-casing, e.g. "clip.mp4" gives ".MP4";
                // a path with no extension yields "" and false, and a null path throws inside and
                // is logged as false.
                return -1 != Array.IndexOf(mediaExtensions, Path.GetExtension(path).ToUpperInvariant());
            }
            catch(Exception ex)
            {
                log.Error("Error " + ex);
                return false;
            }
        }
        private const int NumberOfEncryptionFiles = 15;
        /// <summary>
        /// Filled by CreateKeyFiles and read by CreateKeyInfoFile and the rotation timer, so it
        /// always reflects the last media file processed by this instance.
        /// </summary>
        private string[] KeyFileNames = new string[NumberOfEncryptionFiles];
        
        private string[] AuthString = new string[NumberOfEncryptionFiles];

        /// <summary>
        /// Seeded from clock ticks truncated to int; it picks file names and which key to rotate
        /// to, while key contents come from secureRandom.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);

        private static readonly RandomNumberGenerator secureRandom = RandomNumberGenerator.Create();

        public void EncryptFiles()
        {
            try
            {
                // Only an exactly empty InputFilePath selects folder mode; null takes the
                // single-file branch.
                if (InputFilePath == "")
                {
                    DirectoryEncryptionProcess(this.SourceFolder, this.DestinationFolder, this.KeyInfoFile);
                }
                else
                {
                    FileEncryptionProcess(this.SourceFolder, this.InputFilePath, this.DestinationFolder, this.KeyInfoFile);
                }
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }

        public void CreateKeyFiles(string folder)
        {
            try
            {
                var folderLength = folder.Length;
                // Caps the random name so the full path stays under 260 characters: a 40-character
                // folder gives 214, which is over 55 and becomes 50; a 220-character folder keeps
                // 34. A negative result makes the char array allocation throw, which is logged
                // here.
                var maxStringlengthOfRandomString = 260 - folderLength - 6;
                if (maxStringlengthOfRandomString > 55)
                    maxStringlengthOfRandomString = 50;

                for (int i = 0; i < KeyFileNames.Length; i++)
                {
                    // Names are letters only, so they are usable both as file names and in the key
                    // URL.
                    KeyFileNames[i] = RandomNameString(maxStringlengthOfRandomString) + ".key";
                    var KeyFilePath = folder + @"\" + KeyFileNames[i];
                    var keyString = RandomKeyString();

                    // Sixteen ASCII characters written with the default UTF-8 encoding and no
                    // byte-order mark give a 16-byte file, the key size HLS AES-128 encryption
                    // reads.
                    using (var file = new System.IO.StreamWriter(KeyFilePath, true))
                    {
                        file.Write(keyString);
                        file.Close();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }
        public string CreateKeyInfoFile(string path)
        {
            
            var folderLength = path.Length;
            // Same length cap as CreateKeyFiles, with more room left for the longer ".keyinfo"
            // suffix; failures here are not caught locally and reach the caller's handler.
            var maxStringlengthOfRandomString = 260 - folderLength - 10;
            if (maxStringlengthOfRandomString > 55)
                maxStringlengthOfRandomString = 50;

            var keyInfoFileName = RandomNameString(maxStringlengthOfRandomString) + ".keyinfo";
            var keyInfoFilePath = path + @"\" + keyInfoFileName;

            using (var file = new System.IO.StreamWriter(keyInfoFilePath, true))
            {
                try
                {
                    // ffmpeg's key info format: first line is the key URI written into the
                    // playlist, second line is the local key file path ffmpeg reads.
                    file.WriteLine("http://localhost:8080/" + KeyFileNames[0]);
                    // Written without a line break so that UpdatedKeyInfoFileData gets the whole
                    // path as its second split part.
                    file.Write(path + @"\" + KeyFileNames[0]);
                    file.Close();

                }
                catch (Exception e)
                {
                    log.Error("Error " + e);
                }
                
            }

            return keyInfoFilePath;
        }
        public void FileEncryptionProcess(string sourceFolder, string fileName, string destinationFolder, string KeyInfoFilePath)
        {

            try
            {
                string keyInfoPath = "";
                // Trimming the slashes joins the two parts with one separator, but only file.Name
                // is used afterwards, so any folder inside fileName is dropped: "\sub\clip.mp4" is
                // read from sourceFolder as "clip.mp4".
                FileInfo file = new FileInfo(PathWithoutTrailingSlash(sourceFolder) + @"\" + PathWithoutLeadingSlash(fileName));
                var inputFilePath = sourceFolder + @"\" + file.Name;
                // Output layout is destination\clip.mp4\clip.mp4.m3u8, with segments, keys and the
                // key info file beside it.
                var outputFilePath = destinationFolder + @"\" + file.Name + @"\" + file.Name + @".m3u8";
                if (IsMediaFile(inputFilePath))
                {
                    /* Create destination directory */
                    Directory.CreateDirectory(destinationFolder + @"\" + file.Name);
                    /* Create Key File */
                    CreateKeyFiles(destinationFolder + @"\" + file.Name);
                    /* Create KeyInfoFile */
                    keyInfoPath = CreateKeyInfoFile(destinationFolder + @"\" + file.Name);
                    /* In hidden Mode Execute Encryption Command */

                    RunEncryptionCommandInHiddenMode(inputFilePath, outputFilePath, keyInfoPath);
                    /* Create ".Aipvideo" file in the destination folder*/
                    CreateStartFile(destinationFolder + @"\" + file.Name, file.Name + ".aipvideo");
                    Console.WriteLine(file.Name);
                }
                else
                {
                    Console.WriteLine(file.Name + " This is not a video File");
                }
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }
        public void DirectoryEncryptionProcess(string input, string output, string KeyInfoFilePath)
        {

            try
            {
                DirectoryInfo diSource = new DirectoryInfo(input);

                // Files at this level are processed before any subfolder, and each subfolder is
                // created in the output even if it holds no media.
                FileInfo[] files = diSource.GetFiles();
                DirectoryInfo[] dirs = diSource.GetDirectories();
                /* Iterate on each and every file to encrypt */
                foreach (FileInfo fi in files)
                {
                    string keyInfoPath = "";
                    var inputFilePath = input + @"\" + fi.Name;
                    var outputFilePath = output + @"\" + fi.Name + @"\" + fi.Name + @".m3u8";
                    if (IsMediaFile(inputFilePath))
                    {
                        /* Create destination directory */
                        Directory.CreateDirectory(output + @"\" + fi.Name);
                        /* Create Key File */
                        CreateKeyFiles(output + @"\" + fi.Name);
                        /* Create KeyInfoFile */
                        keyInfoPath = CreateKeyInfoFile(output + @"\" + fi.Name);
                        /* In hidden Mode Execute Encryption Command */

                        RunEncryptionCommandInHiddenMode(inputFilePath, outputFilePath, keyInfoPath);
                        /* Create ".Aipvideo" file in the destination folder*/
                        CreateStartFile(output + @"\" + fi.Name, fi.Name + ".aipvideo");
                        Console.WriteLine(fi.Name);
                    }
                    else
                    {
                        Console.WriteLine(fi.Name + " This is not a video File");
                    }
                    
                }
                /* SubDirectory Encryption Process */
                foreach (DirectoryInfo diSourceSubDir in dirs)
                {
                    string name = diSourceSubDir.Name;
                    Directory.CreateDirectory(output + @"\" + name);

                    // KeyInfoFilePath is only passed down; each media file gets its own key info
                    // file from CreateKeyInfoFile.
                    DirectoryEncryptionProcess(input + @"\" + name, output + @"\" + name, KeyInfoFilePath);
                }
            }
            catch (Exception e)
            {
                // An exception that escapes the called methods, e.g. from CreateKeyInfoFile or an
                // unreadable folder, stops the rest of this level and is logged once.
                log.Error("Error " + e);
            }
        }
        public void CreateStartFile(string filePath, string fileName)
        {
            try
            {
                // Only creates the empty marker file; the returned stream is closed at once.
                File.Create(filePath + @"\" + fileName).Close();
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }
        public void UpdateKeyInfoFileRandomly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    File.WriteAllText(path, UpdatedKeyInfoFileData(text));
                }
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }
        public string UpdatedKeyInfoFileData(string text)
        {
            // On Windows the first line ends in "\r\n", so splitting on '\n' leaves "\r" only on
            // part zero; part one is the key file path.
            string[] breakText = text.Split('\n');
            // Picks among the names held in KeyFileNames, so it only refers to key files made by
            // the last CreateKeyFiles call on this instance.
            int keyIndex = random.Next(0, NumberOfEncryptionFiles);
            // Reuses the folder of the current key file, so the rotated key is always one stored
            // beside it.
            var parentDir = new DirectoryInfo(breakText[1]).Parent.FullName;
            var newText = "";
            newText += "http://localhost:8080/" + KeyFileNames[keyIndex] + "\n";
            newText += parentDir + @"\" + KeyFileNames[keyIndex];
            return newText;
        }
        public void RunEncryptionCommandInHiddenMode(string inputFileName, string outputFileName, string keyInfoFilePath)
        {
            string command = "";
            // MP4 input is stream-copied into segments; other formats are re-encoded to H.264
            // video and AAC audio. Segments are about 10 seconds and a list size of 0 keeps every
            // segment in the playlist.
            if (Path.GetExtension(inputFileName).ToUpperInvariant() == ".MP4")
            {
                command = "-i  \"" + inputFileName + "\" -c copy -hls_flags periodic_rekey  -hls_time 10 -hls_list_size 0 -hls_key_info_file \"" + keyInfoFilePath + "\" \"" + outputFileName + "\"";
            }
            else
            {
                command = "-i  \"" + inputFileName + "\" -c:v libx264 -c:a aac -hls_flags periodic_rekey -hls_time 10 -hls_list_size 0 -hls_key_info_file \"" + keyInfoFilePath + "\" \"" + outputFileName + "\"";
            }
            try
            {
                // The timer's first rewrite is due at once, so the key ffmpeg reads first may
                // already differ from KeyFileNames[0]; periodic_rekey makes ffmpeg re-read the key
                // info file as it writes segments.
                StartKeyFileUpdation(keyInfoFilePath);
                Process p = new Process();

                p.StartInfo.FileName = FfmpegPath;
                p.StartInfo.Arguments = command;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;

                p.Start();
                // Closing the redirected input gives ffmpeg end-of-input immediately instead of a
                // console to wait on.
                p.StandardInput.Close();
                p.WaitForExit();
                p.Close();
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
            finally
            {
                // Runs once the encoder exits, or once starting it fails, so key rotation stops
                // when encoding ends either way.
                EndKeyFileUpdation();
            }
        }

        public void CopyKeyFile(string fileName, string sourcePath, string targetPath)
        {
            try
            {
                string sourceFile = System.IO.Path.Combine(sourcePath, fileName);
                string destFile = System.IO.Path.Combine(targetPath, fileName);
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                // Overwrites an existing target file; a missing target folder is created first.
                System.IO.File.Copy(sourceFile, destFile, true);
            }
            catch (Exception e)
            {
                log.Error("Error " + e);
            }
        }
        public string RandomKeyString()
        {
            string charset = "ABC#DEF!GHI$JKL~MNOP_QRS*TU+VWXY&Zabcdef_ghij-klmno~pqr<stuv>wx,yz0.123456789";
            var chars = new char[16];
            try
            {
                for (var i = 0; i < chars.Length; i++)
                {
                    // Each character is drawn with rejection sampling from the cryptographic
                    // generator; if one draw fails, the remaining slots stay '\0' and the string
                    // is still returned.
                    chars[i] = charset[SecureNext(charset.Length)];
                }
            }
            catch(Exception e)
            {
                log.Error("Error " + e);
            }
            return new string(chars);
        }
        private static int SecureNext(int maxValue)
        {
            var buffer = new byte[4];
            // Rejects the top partial block so every remainder is equally likely; for maxValue 10,
            // uint.MaxValue % 10 is 5, so limit is 4294967290 and values from there up are
            // redrawn. maxValue must be positive.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                secureRandom.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)maxValue);
        }
        public string RandomString()
        {
            int number = random.Next(10, 1000);
            // Hex of the UTF-16 bytes of a number from 10 to 999, e.g. 123 gives "310032003300".
            return ToHexString(number.ToString());
        }
        public void StartKeyFileUpdation(string path)
        {
            // At most one timer per instance; a second call while one runs keeps rotating the
            // first path.
            if (timer == null)
            {
                TimeSpan interval = TimeSpan.FromSeconds(3);
                TimeSpan dueTime = TimeSpan.Zero;
                timer = new System.Threading.Timer((e) =>
                {
                    // UpdateKeyInfoFileRandomly logs its own exceptions, so none escape onto the
                    // thread-pool timer thread.
                    UpdateKeyInfoFileRandomly(path);
                }, null, dueTime, interval);
            }
        }
        public void EndKeyFileUpdation()
        {
            if (timer != null)
            {
                timer.Dispose();
                // Clearing the field lets the next StartKeyFileUpdation create a fresh timer.
                timer = null;
            }
        }
        public static string ToHexString(string str)
        {
            var sb = new StringBuilder();

            // Encoding.Unicode is UTF-16 little-endian, so "42" gives bytes 34 00 32 00 and the
            // string "34003200".
            var bytes = Encoding.Unicode.GetBytes(str);
            foreach (var t in bytes)
            {
                sb.Append(t.ToString("X2"));
            }

            return sb.ToString();
        }
        public string RandomNameString(int maxStringlengthOfRandomString)
        {
            const string ValidCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            // A negative length throws here; zero returns an empty name.
            var chars = new char[maxStringlengthOfRandomString];
            for (var i = 0; i < chars.Length; i++)
            {
                chars[i] = ValidCharacters[random.Next(ValidCharacters.Length)];
            }
            return new string(chars);
        }
        public string PathWithoutTrailingSlash(string path)
        {
            if(path.EndsWith("\\"))
            {
                // Removes only one trailing backslash; "C:\a\\" keeps one.
                return path.Substring(0, (path.Length - 1));
            }
            return path;
        }
        public string PathWithoutLeadingSlash(string path)
        {
            
            if(path.StartsWith("\\"))
            {
                return path.Substring(1);
            }
            return path;
        }
    }
}
