namespace CaltaTix.Tests
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml;
    using Xunit;
    using static Sandbox;

    public class WindowTests : IDisposable
    {
        readonly Sandbox box = new Sandbox();

        public void Dispose()
        {
            box.Dispose();
        }

        Main OpenWindow()
        {
            box.WriteTuc(new[] { "*.csv", "rd*" }, "Token", "tok123", "Folder", box.Dir);
            var main = new Main();
            main.Show();
            Application.DoEvents();
            return main;
        }

        static string[] Patterns(Main main)
        {
            return Find<ListBox>(main, "FilesToInclude").Items.Cast<string>().ToArray();
        }

        [Fact]
        public void HelpOptionPrintsUsageAndOptions()
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" -h") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Usage: CaltaTix.exe [options] [configsfile]", output);
                Assert.Contains("-p, --process", output);
                Assert.Contains("--nz, --nozip", output);
            }
        }

        [Fact]
        public void WindowShowsStoredSettings()
        {
            using (var main = OpenWindow())
            {
                Assert.Equal("tok123", Find<MaskedTextBox>(main, "Token").Text);
                Assert.Equal(box.Dir, Find<MaskedTextBox>(main, "Folder").Text);
                Assert.Equal(new[] { "*.csv", "rd*" }, Patterns(main));
            }
        }

        [Fact]
        public void PatternEditsAreSavedToTucAndSharedConfig()
        {
            using (var main = OpenWindow())
            {
                var list = Find<ListBox>(main, "FilesToInclude");
                var text = Find<TextBox>(main, "FileString");
                text.Text = "*.dat";
                Click(main, "Add");
                Assert.Equal(new[] { "*.csv", "rd*", "*.dat" }, Patterns(main));

                list.SelectedItem = "rd*";
                Click(main, "Edit");
                Assert.Equal("rd*", text.Text);
                Assert.Equal(new[] { "*.csv", "*.dat" }, Patterns(main));
                text.Text = "rx*";
                Click(main, "Add");

                list.SelectedItem = "*.csv";
                Click(main, "Remove");
                Assert.Equal(new[] { "*.dat", "rx*" }, Patterns(main));

                Find<MaskedTextBox>(main, "Token").Text = "newtok";
                Find<CheckBox>(main, "Archive").Checked = true;
                Click(main, "Save");
            }

            var tuc = new XmlDocument();
            tuc.Load(box.Tuc);
            Assert.Equal("newtok", tuc.SelectSingleNode("/settings/setting[@name='Token']/value").InnerText);
            Assert.Equal("True", tuc.SelectSingleNode("/settings/setting[@name='Archive']/value").InnerText);
            Assert.Equal(new[] { "*.dat", "rx*" }, tuc.SelectNodes("/settings/setting[@name='FilesToInclude']/value/ArrayOfString/string").Cast<XmlNode>().Select(n => n.InnerText));

            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(box.Dir, SharedConfig) };
            var shared = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
            foreach (SettingsProperty property in Properties.Settings.Default.Properties)
            {
                Assert.NotNull(shared[property.Name]);
            }
            Assert.Equal("newtok", shared["Token"].Value);
            Assert.Equal("True", shared["Archive"].Value);
            Assert.Equal("False", shared["AppSettings"].Value);
            Assert.Equal("[\"*.dat\",\"rx*\"]", shared["FilesToInclude"].Value);
        }

        [Fact]
        public void HelpButtonOpensHelp()
        {
            string helpText = null;
            using (var main = OpenWindow())
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    var help = Application.OpenForms.OfType<CaltaTix.Help>().FirstOrDefault();
                    if (help != null)
                    {
                        timer.Stop();
                        helpText = Find<TextBox>(help, "HelpText").Text;
                        Click(help, "OK");
                    }
                };
                timer.Start();
                Click(main, "Help");
            }
            Assert.Contains("Usage: CaltaTix.exe", helpText);
            Assert.Empty(Application.OpenForms.OfType<CaltaTix.Help>());
        }
    }
}
