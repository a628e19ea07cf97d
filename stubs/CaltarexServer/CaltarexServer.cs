// Stand-in for the Caltarex service, which can't be had here: a small HttpListener server that
// serves only what CaltaTix calls, on this machine's loopback address.
namespace CaltarexStub
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using ICSharpCode.SharpZipLib.BZip2;
    using ICSharpCode.SharpZipLib.Zip;

    /// <summary>
    /// Keeps its files under Root: received/ (uploads), logs/ (sent logs), outbox/ (offered for
    /// download) and exported/ (acked). Every request must carry the token as auth=.
    /// </summary>
    public class CaltarexServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Thread thread;
        public readonly string Root;
        public readonly string Token;
        public readonly string Url;

        /// <summary>Acks still to be answered with 500, then with 204. Only tests set them.</summary>
        public int FailingAcks;
        public int NoContentAcks;

        public CaltarexServer(int port, string root, string token)
        {
            Root = root;
            Token = token;
            Url = "http://127.0.0.1:" + port;
            foreach (var folder in new[] { "received", "logs", "outbox", "exported" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string name = Path.GetFileName(Uri.UnescapeDataString(path));
            if (request.QueryString["auth"] != Token)
            {
                Error(response, "Invalid token", "The auth token is not known to Caltarex");
            }
            else if (path == "/rest/close-session")
            {
                Reply(response, 200, "text/xml", "<session><closed>true</closed></session>");
            }
            else if (path == "/rest/mrf" || path == "/rest/logs")
            {
                Receive(request, response, path == "/rest/mrf" ? "received" : "logs");
            }
            else if (path == "/download")
            {
                var entries = Directory.GetFiles(Path.Combine(Root, "outbox")).OrderBy(f => f).Select(f => string.Format(
                    "{{\"download\":\"/files/{0}?auth={1}\",\"ack\":\"/ack/{0}?auth={1}\",\"type\":\"{2}\"}}",
                    Path.GetFileName(f), Token, f.EndsWith(".zip") ? "zip" : "file")).ToArray();
                Reply(response, 200, "application/json", entries.Length == 0 ? "{}" : "{\"downloads\":[" + string.Join(",", entries) + "]}");
            }
            else if (path.StartsWith("/files/") && File.Exists(Path.Combine(Root, "outbox", name)))
            {
                response.AddHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
                Reply(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(Root, "outbox", name)));
            }
            else if (path.StartsWith("/ack/") && File.Exists(Path.Combine(Root, "outbox", name)))
            {
                if (FailingAcks > 0)
                {
                    FailingAcks--;
                    Reply(response, 500, "text/plain", "ack failed");
                }
                else if (NoContentAcks > 0)
                {
                    NoContentAcks--;
                    Reply(response, 204, "text/plain", new byte[0]);
                }
                else
                {
                    // A name offered again replaces its earlier exported copy.
                    File.Delete(Path.Combine(Root, "exported", name));
                    File.Move(Path.Combine(Root, "outbox", name), Path.Combine(Root, "exported", name));
                    Reply(response, 200, "text/plain", "acked");
                }
            }
            else
            {
                Reply(response, 404, "text/plain", "not found");
            }
        }

        /// <summary>
        /// Takes a meter-reading-file document. A .zip holds one bzip2 entry a file, "name.bz2",
        /// each stored decompressed as "name"; anything else is stored under its filename.
        /// </summary>
        void Receive(HttpListenerRequest request, HttpListenerResponse response, string folder)
        {
            var doc = new XmlDocument();
            doc.Load(request.InputStream);
            string filename = Path.GetFileName(doc.SelectSingleNode("/meter-reading-file/filename").InnerText);
            byte[] data = Convert.FromBase64String(doc.SelectSingleNode("/meter-reading-file/binary-data").InnerText);
            string target = Path.Combine(Root, folder);
            if (!filename.EndsWith(".zip"))
            {
                File.WriteAllBytes(Path.Combine(target, filename), data);
            }
            else
            {
                try
                {
                    using (var zip = new ZipFile(new MemoryStream(data)))
                    {
                        foreach (ZipEntry entry in zip)
                        {
                            string entryName = Path.GetFileName(entry.Name);
                            using (var input = new BZip2InputStream(zip.GetInputStream(entry)))
                            using (var output = File.Create(Path.Combine(target, entryName.Substring(0, entryName.Length - ".bz2".Length))))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Error(response, "Invalid archive", ex.Message);
                    return;
                }
            }
            Reply(response, 200, "text/xml", "<meter-reading-file><status>received</status></meter-reading-file>");
        }

        static void Error(HttpListenerResponse response, string message, string description)
        {
            Reply(response, 200, "text/xml", "<error><message>" + SecurityElement.Escape(message) + "</message><description>" + SecurityElement.Escape(description) + "</description></error>");
        }

        static void Reply(HttpListenerResponse response, int status, string type, string body)
        {
            Reply(response, status, type, Encoding.UTF8.GetBytes(body));
        }

        static void Reply(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public static class Program
    {
        /// <summary>CaltarexServer.exe --port N --root DIR --token T</summary>
        public static int Main(string[] args)
        {
            int port = 8080;
            string root = "caltarex", token = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--root": root = args[i + 1]; break;
                    case "--token": token = args[i + 1]; break;
                }
            }
            if (token == null)
            {
                Console.Error.WriteLine("Usage: CaltarexServer.exe --port N --root DIR --token T");
                return 2;
            }
            var server = new CaltarexServer(port, Path.GetFullPath(root), token);
            Console.WriteLine("Caltarex stand-in listening on {0}, files under {1}", server.Url, server.Root);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
