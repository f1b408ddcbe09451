/*
 * Round-trip tests for the LorveDex helpers: each test works in its own fresh temp folder, writes
 * inputs, runs compression, password protection or archiving, and compares what comes back.
 * Together they pin down the hash output formats, refusal to overwrite an existing file, failure
 * on a wrong password or an unexpected serialized type, duplicate detection when adding archive
 * entries, and refusal to export an entry whose name climbs out of the target folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LorveDex.Tests
{
    public class LorveDexTests
    {
        /// <summary>
        /// A GUID-named folder under the temp path keeps tests from colliding on file names; the
        /// folders are not deleted afterwards.
        /// </summary>
        private static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void MD5GivesHexInCompatibleModeAndBase64Otherwise()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", LorveDex.MD5("abc", true));
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", LorveDex.MD5("abc"));
        }

        [Fact]
        public void FileCompressThenFileDecompressGivesTheBytesBack()
        {
            string folder = NewFolder();
            byte[] data = Encoding.UTF8.GetBytes(new string('x', 5000) + "fin");
            System.IO.File.WriteAllBytes(Path.Combine(folder, "a.txt"), data);

            LorveDex.FileCompress(Path.Combine(folder, "a.txt"), Path.Combine(folder, "a.gz"));
            LorveDex.FileDecompress(Path.Combine(folder, "a.gz"), Path.Combine(folder, "b.txt"));

            Assert.Equal(data, System.IO.File.ReadAllBytes(Path.Combine(folder, "b.txt")));
            // Compressing again to the existing a.gz must throw IOException rather than overwrite
            // it.
            Assert.Throws<IOException>(() => LorveDex.FileCompress(Path.Combine(folder, "a.txt"), Path.Combine(folder, "a.gz")));
        }

        [Fact]
        public void StringAndBytesComeBackFromGzFileWithAndWithoutPassword()
        {
            string folder = NewFolder();
            string text = "Bonjour, été ¤";
            LorveDex.StrToGzFile(ref text, Path.Combine(folder, "s.gz"));
            Assert.Equal(text, LorveDex.GzFileToStr(Path.Combine(folder, "s.gz")));

            byte[] data = { 0, 1, 2, 250, 255 };
            LorveDex.BytesToGzFile(ref data, Path.Combine(folder, "b.gz"), "secret");
            Assert.Equal(data, LorveDex.GzFileToBytes(Path.Combine(folder, "b.gz"), "secret"));
            // A different password must make reading fail instead of returning wrong bytes.
            Assert.Throws<CryptographicException>(() => LorveDex.GzFileToBytes(Path.Combine(folder, "b.gz"), "autre"));
        }

        [Fact]
        public void FilesPackedInAnArchiveAreExportedBack()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            System.IO.File.WriteAllText(Path.Combine(folder, "a.txt"), "premier");
            System.IO.File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "second");

            // Both passes run the same steps, once with an empty password and once with one, and
            // the second pass writes archive.gz again at the same path.
            foreach (string password in new[] { "", "secret" })
            {
                var archive = new LorveDexMultiFiles();
                archive.BasePath = folder + @"\";
                archive.AddFile(folder + @"\a.txt");
                archive.AddFile(@"sub\b.txt");
                archive.AddFile("a.txt");
                // The absolute path and the plain name a.txt resolve against BasePath to the same
                // entry, so only two entries remain: a.txt and sub\b.txt.
                Assert.Equal(2, archive.Files.Count);
                archive.WriteToGz(Path.Combine(folder, "archive.gz"), password);

                var read = new LorveDexMultiFiles();
                read.ReadFromGz(Path.Combine(folder, "archive.gz"), password);
                string destination = NewFolder();
                read.ExportFile("a.txt", Path.Combine(destination, "one.txt"));
                // ExportAllFiles must recreate the sub folder under the destination, as the check
                // on all\sub\b.txt shows.
                read.ExportAllFiles(Path.Combine(destination, "all"));

                Assert.Equal("premier", System.IO.File.ReadAllText(Path.Combine(destination, "one.txt")));
                Assert.Equal("premier", System.IO.File.ReadAllText(Path.Combine(destination, "all", "a.txt")));
                Assert.Equal("second", System.IO.File.ReadAllText(Path.Combine(destination, "all", "sub", "b.txt")));
                Exception missing = Assert.Throws<Exception>(() => read.ExportFile("c.txt", Path.Combine(destination, "c.txt")));
                Assert.Contains("introuvable", missing.Message);
            }

            var outside = new LorveDexMultiFiles();
            outside.BasePath = folder + @"\sub\";
            // An entry named ..\a.txt would resolve outside the export folder, so ExportAllFiles
            // must throw and no a.txt may appear beside that folder.
            outside.AddFile(@"..\a.txt");
            string target = NewFolder();
            Assert.Throws<Exception>(() => outside.ExportAllFiles(Path.Combine(target, "all")));
            Assert.False(System.IO.File.Exists(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void ReadFromGzRefusesForeignTypes()
        {
            string folder = NewFolder();
            var ms = new MemoryStream();
            // Builds a BinaryFormatter payload whose list holds a Uri, a type that is not an
            // archive entry.
            new BinaryFormatter().Serialize(ms, new ArrayList { new Uri("http://localhost/") });
            byte[] data = ms.ToArray();
            LorveDex.BytesToGzFile(ref data, Path.Combine(folder, "foreign.gz"));

            // ReadFromGz must reject the payload with SerializationException instead of building
            // the Uri.
            Assert.Throws<SerializationException>(() => new LorveDexMultiFiles().ReadFromGz(Path.Combine(folder, "foreign.gz")));
        }
    }
}
