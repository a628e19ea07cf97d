[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaTix.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// A temporary working folder that is also the current directory, so the shared
    /// "C:\ProgramData\Caltarex\App.config" lands in it, and a .tuc file the settings are read from.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public const string SharedConfig = @"C:\ProgramData\Caltarex\App.config";
        public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/CaltaTix.exe"));

        readonly string oldDirectory = Environment.CurrentDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "caltatix-" + Guid.NewGuid().ToString("N"));
        public readonly string Tuc;

        public Sandbox()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Tuc = Path.Combine(Dir, "test.tuc");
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
