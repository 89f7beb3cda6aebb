using System;
using System.IO;
using System.Linq;
using System.Threading;
using EncryptionLibs;
using Xunit;

namespace EncryptionTests
{
    public class EncryptionTests
    {
        const string KeyCharset = "ABC#DEF!GHI$JKL~MNOP_QRS*TU+VWXY&Zabcdef_ghij-klmno~pqr<stuv>wx,yz0.123456789";

        [Fact]
        public void KeyRotationPointsBothLinesAtOneKeyUntilItEnds()
        {
            var folder = Run.NewFolder();
            var e = new Encryption(folder, folder, "", "true", "");
            e.CreateKeyFiles(folder);
            var keyInfo = e.CreateKeyInfoFile(folder);
            var marker = "http://localhost:8080/old.key\n" + folder + @"\old.key";
            File.WriteAllText(keyInfo, marker);

            e.StartKeyFileUpdation(keyInfo);
            string text = null;
            for (var i = 0; i < 50 && (text == null || text == marker || !text.Contains("\n")); i++)
            {
                Thread.Sleep(50);
                try { text = File.ReadAllText(keyInfo); } catch (IOException) { text = null; }
            }
            var lines = text.Split('\n');
            var key = lines[0].Substring("http://localhost:8080/".Length);
            Assert.Contains(key, Directory.GetFiles(folder, "*.key").Select(Path.GetFileName));
            Assert.Equal(folder + @"\" + key, lines[1]);

            e.EndKeyFileUpdation();
            Thread.Sleep(100);
            File.WriteAllText(keyInfo, marker);
            Thread.Sleep(3500);
            Assert.Equal(marker, File.ReadAllText(keyInfo));
        }

        [Fact]
        public void CopyKeyFileMakesTheMissingFolder()
        {
            var source = Run.NewFolder();
            var target = Path.Combine(Run.NewFolder(), "new", "keys");
            File.WriteAllText(Path.Combine(source, "a.key"), "0123456789abcdef");

            new Encryption("", "", "", "", "").CopyKeyFile("a.key", source, target);

            Assert.Equal("0123456789abcdef", File.ReadAllText(Path.Combine(target, "a.key")));
        }

        [Fact]
        public void OnlyVideoExtensionsInAnyCaseAreEncrypted()
        {
            var source = Run.NewFolder();
            var destination = Run.NewFolder();
            var videos = new[] { "a.MP4", "b.flv", "c.M4v", "d.avi", "e.Wmv" };
            var others = new[] { "noextension", "f.mkv", "g.mp4.txt" };
            foreach (var name in videos.Concat(others))
                File.WriteAllText(Path.Combine(source, name), "");
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new Encryption(source, destination, "", "true", "").EncryptFiles();
            }
            finally
            {
                Console.SetOut(console);
            }

            var expected = videos.Concat(others.Select(n => n + " This is not a video File"));
            Assert.Equal(expected.OrderBy(l => l), output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
            Assert.Equal(videos.OrderBy(n => n), Directory.GetDirectories(destination).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void CreateKeyFilesMakes15KeysWithShorterNamesInLongFolders()
        {
            var folder = Run.NewFolder();
            var longFolder = Path.Combine(folder, new string('d', 210 - folder.Length - 1));
            Directory.CreateDirectory(longFolder);
            var e = new Encryption("", "", "", "", "");
            e.CreateKeyFiles(folder);
            e.CreateKeyFiles(longFolder);

            foreach (var pair in new[] { Tuple.Create(folder, 50), Tuple.Create(longFolder, 260 - 210 - 6) })
            {
                var keys = Directory.GetFiles(pair.Item1, "*.key");
                Assert.Equal(15, keys.Length);
                foreach (var key in keys)
                {
                    Assert.Matches("^[A-Za-z]{" + pair.Item2 + @"}\.key$", Path.GetFileName(key));
                    var text = File.ReadAllText(key);
                    Assert.Equal(16, text.Length);
                    Assert.All(text, c => Assert.Contains(c, KeyCharset));
                }
            }
        }

        [Fact]
        public void HexStringsAreUtf16BytesInHex()
        {
            Assert.Equal("34003200", Encryption.ToHexString("42"));
            Assert.Matches("^(3[0-9]00){2,3}$", new Encryption("", "", "", "", "").RandomString());
        }
    }
}
