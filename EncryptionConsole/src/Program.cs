/*
 * Loads arguments from params.config, one per line, and strips double quotes and surrounding
 * whitespace from each. The first three lines become the source folder, destination folder and
 * ffmpeg path; with four or more lines the last line is also taken as the input file. Backslashes
 * are trimmed from the folder ends and the input file start before Encryption.EncryptFiles runs.
 */
using System;
using EncryptionLibs;
using System.IO;

namespace EncryptionConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            args = ReadConfigParams(args);

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != "" && args[i] != null)
                {
                    // Quotes become spaces and are trimmed away, so "C:\a b" turns into C:\a b;
                    // Trim also drops the \r left by Windows line breaks after splitting on \n.
                    args[i] = args[i].Replace('"',' ').Trim();
                }
            }

            var argsLength = args.Length;
            var minArgs = 3;
            var sourceFolder = "";
            var destinationFolder = "";
            var keyInfoFile = "";
            var ffmpegPath = "";
            var inputFile = "";
            // Exactly three lines leave inputFile empty; lines between the third and the last are
            // ignored.
            var isEncryptFile = argsLength > minArgs;

            if (argsLength > 0)
            {
                SetEncryptionParameters(args, isEncryptFile, ref ffmpegPath, ref sourceFolder, ref destinationFolder, ref keyInfoFile, ref inputFile);

                var e = new Encryption(PathWithoutTrailingSlash(sourceFolder),PathWithoutTrailingSlash(destinationFolder), 
                    keyInfoFile, ffmpegPath, PathWithoutLeadingSlash(inputFile));

                e.EncryptFiles();
            }
        }

        public static string[] ReadConfigParams(string[] args)
        {
            var paramsConfigContent = File.ReadAllText("params.config");
            // Every line of the file replaces the command-line arguments, so args passed to Main
            // are ignored. Trailing line breaks are trimmed first, so they add no empty last line.
            return paramsConfigContent.TrimEnd().Split('\n');
        }

        public static void SetEncryptionParameters(string[] args, bool isEncryptFile, ref string ffmpegPath, ref string sourceFolder, ref string destinationFolder, 
            ref string keyInfoFile, ref string inputFile)
        {
            // At least three lines are required, or indexing args[2] throws.
            sourceFolder = args[0];
            destinationFolder =  args[1];
            // The key info file is always passed as empty.
            keyInfoFile = "";
            ffmpegPath = args[2];
            inputFile = isEncryptFile ? args[args.Length - 1] : "";
        }

        public static string PathWithoutTrailingSlash(string path)
        {
            // Only one trailing backslash is removed: "C:\out\\" becomes "C:\out\", and forward
            // slashes are kept.
            if(path.EndsWith("\\"))
            {
                return path.Substring(0, path.Length - 1);
            }
            else
            {
                return path;
            }
        }

        public static string PathWithoutLeadingSlash(string path)
        {
            // For example "\clip.mp4" becomes "clip.mp4".
            if (path.StartsWith("\\"))
            {
                return path.Substring(1);
            }
            else
            {
                return path;
            }
        }
    }
}
