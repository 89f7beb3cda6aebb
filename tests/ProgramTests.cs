using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace EncryptionTests
{
    /// <summary>One run of the program over a source with an .mp4, a subfolder with an .avi, and a .txt.</summary>
    public class FolderRun
    {
        public readonly string Destination;
        public readonly Tuple<int, string, string> Result;

        public FolderRun()
        {
            var folder = Run.NewFolder();
            var source = Path.Combine(folder, "videos");
            Destination = Path.Combine(folder, "encrypted");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Run.Clip(Path.Combine(source, "clip.mp4"));
            Run.Clip(Path.Combine(source, "sub", "other.avi"));
            File.WriteAllText(Path.Combine(source, "readme.txt"), "not a video");
            Result = Run.Program(folder, source + "\n" + Destination + "\n" + Run.Ffmpeg);
        }
    }

    public class ProgramTests : IClassFixture<FolderRun>
    {
        readonly FolderRun run;

        public ProgramTests(FolderRun run)
        {
            this.run = run;
        }

        [Fact]
        public void WholeFolderMakesAnEncryptedPlaylistPerVideo()
        {
            Assert.Equal(0, run.Result.Item1);
            Assert.Equal(new[] { "clip.mp4", "other.avi", "readme.txt This is not a video File" },
                run.Result.Item2.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
            Assert.Equal(new[] { "clip.mp4", "sub" }, Directory.GetDirectories(run.Destination).Select(Path.GetFileName).OrderBy(n => n));
            foreach (var video in new[] { Path.Combine(run.Destination, "clip.mp4"), Path.Combine(run.Destination, "sub", "other.avi") })
            {
                var name = Path.GetFileName(video);
                Assert.True(File.Exists(Path.Combine(video, name + ".m3u8")));
                Assert.True(File.Exists(Path.Combine(video, name + ".aipvideo")));
                Assert.Equal(15, Directory.GetFiles(video, "*.key").Length);
                Assert.Single(Directory.GetFiles(video, "*.keyinfo"));
                Assert.NotEmpty(Directory.GetFiles(video, "*.ts"));
                Assert.NotEqual(0x47, File.ReadAllBytes(Directory.GetFiles(video, "*.ts")[0])[0]);
                var segment = FirstSegmentDecrypted(video);
                for (var i = 0; i < segment.Length; i += 188)
                    Assert.Equal(0x47, segment[i]);
            }
        }

        [Fact]
        public void Mp4IsCopiedAndOtherFormatsAreReencoded()
        {
            Assert.Equal("mpeg4", VideoCodec(Path.Combine(run.Destination, "clip.mp4")));
            Assert.Equal("h264", VideoCodec(Path.Combine(run.Destination, "sub", "other.avi")));
        }

        [Fact]
        public void OneFileFromAWindowsStyleConfigIsTheOnlyOneDone()
        {
            var folder = Run.NewFolder();
            var source = Path.Combine(folder, "videos");
            var destination = Path.Combine(folder, "encrypted");
            Directory.CreateDirectory(source);
            Run.Clip(Path.Combine(source, "clip.mp4"));
            File.WriteAllText(Path.Combine(source, "other.avi"), "");

            var result = Run.Program(folder, "\"" + source + "\\\"\r\n\"" + destination + "\\\"\r\n\"" + Run.Ffmpeg + "\"\r\n\"\\clip.mp4\"\r\n");

            Assert.Equal("clip.mp4\n", result.Item2);
            Assert.Equal(new[] { "clip.mp4" }, Directory.GetDirectories(destination).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(destination, "clip.mp4", "clip.mp4.m3u8")));
        }

        [Fact]
        public void ErrorsAreLoggedAndTheProgramGoesOn()
        {
            var folder = Run.NewFolder();
            var missing = Path.Combine(folder, "no-such-folder");

            var result = Run.Program(folder, missing + "\n" + Path.Combine(folder, "out") + "\n" + Run.Ffmpeg);

            Assert.Equal(0, result.Item1);
            var log = File.ReadAllText(Path.Combine(result.Item3, "debug.log"));
            Assert.Contains("ERROR", log);
            Assert.Contains("no-such-folder", log);
        }

        [Fact]
        public void ConfigFoldersLoseOneTrailingAndTheFileOneLeadingBackslash()
        {
            Assert.Equal(@"C:\out", EncryptionConsole.Program.PathWithoutTrailingSlash(@"C:\out\"));
            Assert.Equal(@"C:\out\", EncryptionConsole.Program.PathWithoutTrailingSlash(@"C:\out\\"));
            Assert.Equal(@"C:\out", EncryptionConsole.Program.PathWithoutTrailingSlash(@"C:\out"));
            Assert.Equal("clip.mp4", EncryptionConsole.Program.PathWithoutLeadingSlash(@"\clip.mp4"));
            Assert.Equal(@"\clip.mp4", EncryptionConsole.Program.PathWithoutLeadingSlash(@"\\clip.mp4"));
        }

        /// <summary>Decrypts the playlist's first segment with the key its #EXT-X-KEY line names.</summary>
        static byte[] FirstSegmentDecrypted(string video)
        {
            var playlist = File.ReadAllText(Path.Combine(video, Path.GetFileName(video) + ".m3u8"));
            var key = Regex.Match(playlist, "#EXT-X-KEY:METHOD=AES-128,URI=\"http://localhost:8080/([^\"]+)\",IV=0x([0-9a-fA-F]{32})");
            Assert.True(key.Success);
            var segment = Regex.Match(playlist, @"^[^#\r\n]+\.ts$", RegexOptions.Multiline).Value;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Key = File.ReadAllBytes(Path.Combine(video, key.Groups[1].Value));
                aes.IV = Enumerable.Range(0, 16).Select(i => Convert.ToByte(key.Groups[2].Value.Substring(i * 2, 2), 16)).ToArray();
                var data = File.ReadAllBytes(Path.Combine(video, segment));
                return aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
            }
        }

        static string VideoCodec(string video)
        {
            var segment = Path.Combine(Run.NewFolder(), "segment.ts");
            File.WriteAllBytes(segment, FirstSegmentDecrypted(video));
            return Run.Command("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name -of csv=p=0 \"" + segment + "\"").Item2.Split('\n')[0];
        }
    }
}
