namespace CaltaTix.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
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

        /// <summary>
        /// Two of these files match the masks *.csv and rd* that the upload tests use; other.txt
        /// matches neither.
        /// </summary>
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
            // Everything after the last dot is dropped before comparing, so an archive name such
            // as a.csv.123 compares as a.csv. and the suffix itself goes unchecked.
            Assert.Equal(new[] { "a.csv.", "rd001.txt." }, box.Names("data", "archives").Select(n => n.Substring(0, n.LastIndexOf('.') + 1)));
        }

        [Fact]
        public void UploadUnzippedWithNoZipOption()
        {
            // With -nz and only *.csv as a mask, just a.csv reaches the server, and without
            // Archive set all three files stay in data.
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
            // -d fetches the /files URL directly, and -O names the file saved in the folder given
            // last. No ack is sent, so r1.csv stays in outbox.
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
            box.Make("server", "outbox", "p_x.dat");
            // The zip has a directory entry and two entries named c.txt in different folders. It
            // also has entries that match one or both masks below.
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(box.Server.Root, "outbox", "bundle.zip"))))
            {
                foreach (var name in new[] { "a_x.dat", "b.dat", "c.txt", "sub/", "sub/c.txt" })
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
            // Masks map name endings to folders. b.dat matches only .dat, a_x.dat and p_x.dat
            // match both endings and are expected in x, and plain.csv matches none, so it goes to
            // Folder.
            string masks = Main.FromDictionaryToJson(new System.Collections.Generic.Dictionary<string, string> { { ".dat", dat }, { "_x.dat", x } });
            box.WriteTuc(new string[0], box.ServerSettings("Folder", Path.Combine(box.Dir, "in"), "Unzip", "True", "MaskToFolder", masks));
            string output;

            Assert.Equal(0, box.Run(out output, "-a", "-c", box.Tuc));

            // Unzipped entries land without their folders, so sub/c.txt, written after c.txt, is
            // saved as c-1.txt and the directory entry leaves nothing.
            Assert.Equal(new[] { "c-1.txt", "c.txt", "plain.csv" }, box.Names("in"));
            Assert.Equal("content of sub/c.txt", File.ReadAllText(Path.Combine(box.Dir, "in", "c-1.txt")));
            Assert.Equal(new[] { "b.dat" }, box.Names("dat"));
            Assert.Equal(new[] { "a_x.dat", "p_x.dat" }, box.Names("x"));
            Assert.Equal("content of a_x.dat", File.ReadAllText(Path.Combine(x, "a_x.dat")));
            Assert.Empty(box.Names("server", "outbox"));
            // Each outbox file is acked once, the zip as a whole rather than its entries, so the
            // server moves all three to exported.
            Assert.Equal(new[] { "bundle.zip", "p_x.dat", "plain.csv" }, box.Names("server", "exported"));
        }

        /// <summary>The request line that the run sends its proxy, a socket here, for a .tuc of the US region.</summary>
        [Theory]
        [InlineData("-p -c TUC", "POST http://us.caltarex.test/rest/mrf?")]
        [InlineData("-a -c TUC", "GET http://us.caltarex.test/download?auth=tok123 ")]
        [InlineData("-a", "GET http://us.caltarex.test/download?auth=tok123 ")]
        public async Task RegionPointsTheRunAtItsHost(string args, string request)
        {
            box.Make("data", "a.csv");
            // Port 0 lets the system pick a free port, which LocalEndpoint then gives for
            // ProxyPort.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            box.WriteTuc(new[] { "*.csv" }, "Token", "tok123", "Folder", Path.Combine(box.Dir, "data"), "Region", "US", "RestURL", "http://www.caltarex.test/rest",
                "AckUrl", "http://www.caltarex.test/download?auth=", "EnableProxy", "True", "ProxyURL", "127.0.0.1", "ProxyPort", ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
            // Without -c the run reads the per-user default.tuc.
            Directory.CreateDirectory(Path.Combine(box.Dir, "CaltaTix"));
            File.Copy(box.Tuc, Path.Combine(box.Dir, "CaltaTix", "default.tuc"));
            var line = Task.Run(() =>
            {
                using (var client = proxy.AcceptTcpClient())
                {
                    // Stopped before the client closes, so a retry is refused at once.
                    string first = new StreamReader(client.GetStream()).ReadLine();
                    proxy.Stop();
                    return first;
                }
            });
            string output;

            // The exit code goes unchecked, since the socket reads one line and never sends an
            // HTTP reply.
            box.Run(out output, args.Split(' ').Select(a => a == "TUC" ? box.Tuc : a).ToArray());
            // If nothing connected, stopping interrupts the blocked accept, so awaiting line fails
            // the test instead of hanging.
            proxy.Stop();

            // For the upload only the part up to the ? is compared. The download line must end its
            // URL with auth=tok123 and the space before the HTTP version.
            Assert.StartsWith(request, await line);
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
