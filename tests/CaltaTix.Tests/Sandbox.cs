[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaTix.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security;
    using System.Threading;
    using System.Windows.Forms;
    using CaltarexStub;

    /// <summary>
    /// A temporary working folder that is also the current directory, so the shared
    /// "C:\ProgramData\Caltarex\App.config" lands in it, a .tuc file the settings are read from,
    /// and the stand-in Caltarex server, whose files are kept under Dir/server.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public const string SharedConfig = @"C:\ProgramData\Caltarex\App.config";
        public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/CaltaTix.exe"));

        readonly string oldDirectory = Environment.CurrentDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "caltatix-" + Guid.NewGuid().ToString("N"));
        public readonly string Tuc;
        public CaltarexServer Server;

        public Sandbox()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Tuc = Path.Combine(Dir, "test.tuc");
        }

        /// <summary>Starts the stand-in server on a free loopback port, with the token "tok123".</summary>
        public CaltarexServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return Server = new CaltarexServer(port, Path.Combine(Dir, "server"), "tok123");
        }

        /// <summary>The settings that point the program at the server, after more, which win.</summary>
        public string[] ServerSettings(params string[] more)
        {
            return more.Concat(new[] { "Token", "tok123", "RestURL", Server.Url + "/rest", "BaseURL", Server.Url, "AckUrl", Server.Url + "/download?auth=" }).ToArray();
        }

        public string Make(params string[] path)
        {
            string file = Path.Combine(Dir, Path.Combine(path));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "content of " + path.Last());
            return file;
        }

        public string[] Names(params string[] path)
        {
            string folder = Path.Combine(Dir, Path.Combine(path));
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
        }

        /// <summary>Runs the built exe under Mono in Dir, as its users run it.</summary>
        public int Run(out string output, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            // So the per-user default.tuc is Dir/CaltaTix/default.tuc.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Dir;
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Pumps the window's messages until done() holds, as its background workers need.</summary>
        public static void WaitFor(Func<bool> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!done())
            {
                if (stopwatch.Elapsed.TotalSeconds > 60)
                {
                    throw new TimeoutException();
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Writes the .tuc, then points the program's settings at it.</summary>
        public void WriteTuc(string[] patterns, params string[] nameValues)
        {
            var xml = "<settings>";
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                xml += string.Format("<setting name=\"{0}\" serializeAs=\"String\"><value>{1}</value></setting>", nameValues[i], SecurityElement.Escape(nameValues[i + 1]));
            }
            xml += "<setting name=\"FilesToInclude\" serializeAs=\"Xml\"><value><ArrayOfString>"
                + string.Concat(patterns.Select(p => "<string>" + SecurityElement.Escape(p) + "</string>"))
                + "</ArrayOfString></value></setting></settings>";
            File.WriteAllText(Tuc, xml);
            Properties.Settings.Default.Context["filename"] = Tuc;
            Properties.Settings.Default.Reload();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void Click(Control parent, string name)
        {
            Find<Button>(parent, name).PerformClick();
        }

        public void Dispose()
        {
            Server?.Dispose();
            Environment.CurrentDirectory = oldDirectory;
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
