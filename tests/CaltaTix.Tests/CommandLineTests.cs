namespace CaltaTix.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using ICSharpCode.SharpZipLib.Zip;
    using Xunit;

    /// <summary>The built exe's -p, -d and -a modes against the stand-in server.</summary>
    public class CommandLineTests : IDisposable
    {
        readonly Sandbox box = new Sandbox();

        public CommandLineTests()
        {
            box.StartServer();
        }

        public void Dispose()
        {
            box.Dispose();
        }

        void MakeUploads()
        {
            box.Make("data", "a.csv");
            box.Make("data", "rd001.txt");
            box.Make("data", "other.txt");
        }

        [Theory]
        [InlineData("False", "False")]
        [InlineData("True", "False")]
        [InlineData("False", "True")]
        public void UploadSendsMatchingFilesAndArchivesThem(string individualFiles, string doNotZip)
        {
            MakeUploads();
            box.WriteTuc(new[] { "*.csv", "rd*" }, box.ServerSettings("Folder", Path.Combine(box.Dir, "data"), "Archive", "True", "IndividualFiles", individualFiles, "DoNotZip", doNotZip));
            string output;

            Assert.Equal(0, box.Run(out output, "-p", "-c", box.Tuc));

            Assert.Equal(new[] { "a.csv", "rd001.txt" }, box.Names("server", "received"));
            Assert.Equal("content of rd001.txt", File.ReadAllText(Path.Combine(box.Server.Root, "received", "rd001.txt")));
            Assert.Equal(new[] { "other.txt" }, box.Names("data"));
            Assert.Equal(new[] { "a.csv.", "rd001.txt." }, box.Names("data", "archives").Select(n => n.Substring(0, n.LastIndexOf('.') + 1)));
        }

        [Fact]
        public void UploadUnzippedWithNoZipOption()
        {
            MakeUploads();
            box.WriteTuc(new[] { "*.csv" }, box.ServerSettings("Folder", Path.Combine(box.Dir, "data")));
            string output;

            Assert.Equal(0, box.Run(out output, "-p", "-nz", "-c", box.Tuc));

            Assert.Equal(new[] { "a.csv" }, box.Names("server", "received"));
            Assert.Equal(new[] { "a.csv", "other.txt", "rd001.txt" }, box.Names("data"));
        }

        [Fact]
        public void UploadWithWrongTokenFailsAndKeepsFiles()
        {
            MakeUploads();
            box.WriteTuc(new[] { "*.csv", "rd*" }, box.ServerSettings("Folder", Path.Combine(box.Dir, "data"), "Archive", "True", "Token", "wrong"));
            string output;

            Assert.Equal(1, box.Run(out output, "-p", "-c", box.Tuc));

            Assert.Empty(box.Names("server", "received"));
            Assert.Equal(new[] { "a.csv", "other.txt", "rd001.txt" }, box.Names("data"));
            Assert.False(Directory.Exists(Path.Combine(box.Dir, "data", "archives")));
        }

        [Fact]
        public void RawDownloadSavesUnderTheGivenName()
        {
            box.Make("server", "outbox", "r1.csv");
            Directory.CreateDirectory(Path.Combine(box.Dir, "to"));
            string output;

            Assert.Equal(0, box.Run(out output, "-d", box.Server.Url + "/files/r1.csv?auth=tok123", "-O", "saved.csv", Path.Combine(box.Dir, "to")));

            Assert.Equal("content of r1.csv", File.ReadAllText(Path.Combine(box.Dir, "to", "saved.csv")));
            Assert.Equal(new[] { "r1.csv" }, box.Names("server", "outbox"));
        }

        [Fact]
        public void AckDownloadFetchesUnzipsRoutesAndAcksEveryFile()
        {
            box.Make("server", "outbox", "plain.csv");
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(box.Server.Root, "outbox", "bundle.zip"))))
            {
                foreach (var name in new[] { "a_x.dat", "b.dat", "c.txt" })
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    var bytes = System.Text.Encoding.UTF8.GetBytes("content of " + name);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            string dat = Path.Combine(box.Dir, "dat"), x = Path.Combine(box.Dir, "x");
            Directory.CreateDirectory(dat);
            Directory.CreateDirectory(x);
            Directory.CreateDirectory(Path.Combine(box.Dir, "in"));
            string masks = Main.FromDictionaryToJson(new System.Collections.Generic.Dictionary<string, string> { { ".dat", dat }, { "_x.dat", x } });
            box.WriteTuc(new string[0], box.ServerSettings("Folder", Path.Combine(box.Dir, "in"), "Unzip", "True", "MaskToFolder", masks));
            string output;

            Assert.Equal(0, box.Run(out output, "-a", "-c", box.Tuc));

            Assert.Equal(new[] { "c.txt", "plain.csv" }, box.Names("in"));
            Assert.Equal(new[] { "b.dat" }, box.Names("dat"));
            Assert.Equal(new[] { "a_x.dat" }, box.Names("x"));
            Assert.Equal("content of a_x.dat", File.ReadAllText(Path.Combine(x, "a_x.dat")));
            Assert.Empty(box.Names("server", "outbox"));
            Assert.Equal(new[] { "bundle.zip", "plain.csv" }, box.Names("server", "exported"));
        }

        [Fact]
        public void FailedDownloadWithLogOptionSendsTheLog()
        {
            box.WriteTuc(new string[0], box.ServerSettings("Folder", box.Dir));
            string output;

            box.Run(out output, "-a", "-l", "-c", box.Tuc);

            Assert.Equal(new[] { "temuploader.log" }, box.Names("server", "logs"));
            Assert.Contains("Downloading url " + box.Server.Url, File.ReadAllText(Path.Combine(box.Server.Root, "logs", "temuploader.log")));
        }
    }
}
