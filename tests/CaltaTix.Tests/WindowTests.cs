/*
 * Tests for the CaltaTix window and its Sync code, run end to end. Each test gets a fresh Sandbox,
 * because xUnit builds a new class instance per test. The test writes a .tuc, opens Main over it,
 * sets controls by name, and then reads back labels, list boxes, the saved .tuc XML and the shared
 * App.config. Tests that need a server start CaltarexServer and pass ServerSettings, so the
 * program talks to it over loopback. Work done by background workers is awaited with WaitFor,
 * which pumps messages. Modal forms are answered from a WinForms Timer whose ticks run inside
 * their modal loop.
 */
namespace CaltaTix.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using System.ComponentModel;
    using System.Xml;
    using ICSharpCode.SharpZipLib.Zip;
    using log4net;
    using log4net.Config;
    using Newtonsoft.Json;
    using Xunit;
    using static Sandbox;

    public class WindowTests : IDisposable
    {
        /// <summary>
        /// A new temporary folder is made and becomes the current directory for the length of one
        /// test. Dispose restores the old directory and deletes the folder.
        /// </summary>
        readonly Sandbox box = new Sandbox();

        public void Dispose()
        {
            box.Dispose();
        }

        /// <summary>Opens the window over a .tuc of the given settings, the first of a name winning.</summary>
        Main OpenWindow(params string[] settings)
        {
            // Caller settings come before Token and Folder, so the caller's value wins. For
            // example, OpenWindow("Token", "wrong") writes Token wrong ahead of Token tok123. The
            // two patterns give every window the same starting list.
            box.WriteTuc(new[] { "*.csv", "rd*" }, settings.Concat(new[] { "Token", "tok123", "Folder", box.Dir }).ToArray());
            var main = new Main();
            main.Show();
            // One pump of pending messages, so anything the window queued while showing runs
            // before a test reads its controls.
            Application.DoEvents();
            return main;
        }

        static string[] Patterns(Main main)
        {
            // Cast throws if the list holds anything other than strings.
            return Find<ListBox>(main, "FilesToInclude").Items.Cast<string>().ToArray();
        }

        [Fact]
        public void HelpOptionPrintsUsageAndOptions()
        {
            string output;
            // Runs the built exe as a separate mono process, so this checks the real command line
            // and exit code of 0, not the window.
            Assert.Equal(0, box.Run(out output, "-h"));
            Assert.Contains("Usage: CaltaTix.exe [options] [configsfile]", output);
            Assert.Contains("-p, --process", output);
            Assert.Contains("--nz, --nozip", output);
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
        public void WindowLoadsTheSharedConfigWhenItHoldsAppSettings()
        {
            // The shared file sets AppSettings to True, and the window then shows its values
            // instead of the .tuc's. FilesToInclude is a JSON array and MaskToFolder a JSON
            // object, each held in one attribute value.
            string shared = "<configuration><appSettings><add key=\"AppSettings\" value=\"True\" /><add key=\"Token\" value=\"sharedtok\" /><add key=\"Folder\" value=\"/srv/shared\" />"
                + "<add key=\"Archive\" value=\"True\" /><add key=\"FilesToInclude\" value=\"[&quot;*.xml&quot;]\" />";
            File.WriteAllText(Path.Combine(box.Dir, SharedConfig), shared + "<add key=\"MaskToFolder\" value=\"{&quot;.dat&quot;:&quot;/srv/dat&quot;}\" /></appSettings></configuration>");
            using (var main = OpenWindow())
            {
                Assert.True(Find<CheckBox>(main, "AppSettings").Checked);
                Assert.Equal("sharedtok", Find<MaskedTextBox>(main, "Token").Text);
                Assert.Equal("/srv/shared", Find<MaskedTextBox>(main, "Folder").Text);
                Assert.True(Find<CheckBox>(main, "Archive").Checked);
                Assert.Equal(new[] { "*.xml" }, Patterns(main));
                // Masks loaded from settings appear as "mask->folder" with no spaces. Masks added
                // with the button appear with spaces around the arrow.
                Assert.Equal(new[] { ".dat->/srv/dat" }, Find<ListBox>(main, "MaskToFolder").Items.Cast<string>());
            }

            // A shared file with no masks: a mask can still be added.
            File.WriteAllText(Path.Combine(box.Dir, SharedConfig), shared + "</appSettings></configuration>");
            using (var main = OpenWindow())
            {
                // The second tab is selected and MultipleDownloadFolders ticked before the mask
                // and folder boxes are filled, as a user would do to reach them.
                Find<TabControl>(main, "UpDownTab").SelectedIndex = 1;
                Find<CheckBox>(main, "MultipleDownloadFolders").Checked = true;
                Find<TextBox>(main, "DownloadFileMask").Text = ".dat";
                Find<TextBox>(main, "DownloadFolder").Text = "/srv/dat";
                Click(main, "AddDownloadFolderMap");
                // Even with no MaskToFolder key in the shared file, adding a mask still works.
                Assert.Equal(new[] { ".dat -> /srv/dat" }, Find<ListBox>(main, "MaskToFolder").Items.Cast<string>());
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
                // Add appends the text box value to the end of the list.
                Assert.Equal(new[] { "*.csv", "rd*", "*.dat" }, Patterns(main));

                list.SelectedItem = "rd*";
                Click(main, "Edit");
                Assert.Equal("rd*", text.Text);
                // Edit moves the selected pattern out of the list and into FileString. Adding it
                // back puts it at the end: [*.csv, *.dat] becomes [*.csv, *.dat, rx*], and
                // removing *.csv leaves [*.dat, rx*].
                Assert.Equal(new[] { "*.csv", "*.dat" }, Patterns(main));
                text.Text = "rx*";
                Click(main, "Add");

                list.SelectedItem = "*.csv";
                Click(main, "Remove");
                Assert.Equal(new[] { "*.dat", "rx*" }, Patterns(main));

                Find<MaskedTextBox>(main, "Token").Text = "newtok";
                Find<CheckBox>(main, "Archive").Checked = true;
                var region = Find<ComboBox>(main, "regionCB");
                // Choosing AU first makes the choice of US a real change. On save, RestURL becomes
                // the US address.
                region.SelectedItem = "AU";
                region.SelectedItem = "US";
                Click(main, "Save");
            }

            // Save wrote the .tuc named by the settings context, which is box.Tuc.
            var tuc = new XmlDocument();
            tuc.Load(box.Tuc);
            Assert.Equal("newtok", tuc.SelectSingleNode("/settings/setting[@name='Token']/value").InnerText);
            Assert.Equal("True", tuc.SelectSingleNode("/settings/setting[@name='Archive']/value").InnerText);
            Assert.Equal("https://us.caltarex.com/rest", tuc.SelectSingleNode("/settings/setting[@name='RestURL']/value").InnerText);
            Assert.Equal(new[] { "*.dat", "rx*" }, tuc.SelectNodes("/settings/setting[@name='FilesToInclude']/value/ArrayOfString/string").Cast<XmlNode>().Select(n => n.InnerText));

            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(box.Dir, SharedConfig) };
            var shared = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
            // Every setting the program defines must also have a key in the shared config after
            // Save.
            foreach (SettingsProperty property in Properties.Settings.Default.Properties)
            {
                Assert.NotNull(shared[property.Name]);
            }
            Assert.Equal("newtok", shared["Token"].Value);
            Assert.Equal("True", shared["Archive"].Value);
            Assert.Equal("False", shared["AppSettings"].Value);
            // The shared config keeps the pattern list as a JSON array string, while the .tuc
            // keeps it as XML ArrayOfString elements.
            Assert.Equal("[\"*.dat\",\"rx*\"]", shared["FilesToInclude"].Value);
        }

        [Fact]
        public void DownloadMasksAreAddedEditedRemovedAndSaved()
        {
            using (var main = OpenWindow())
            {
                Find<TabControl>(main, "UpDownTab").SelectedIndex = 1;
                Find<CheckBox>(main, "MultipleDownloadFolders").Checked = true;
                var masks = Find<ListBox>(main, "MaskToFolder");
                var mask = Find<TextBox>(main, "DownloadFileMask");
                var folder = Find<TextBox>(main, "DownloadFolder");
                mask.Text = ".dat";
                folder.Text = "/srv/dat";
                Click(main, "AddDownloadFolderMap");
                mask.Text = "_x.dat";
                folder.Text = "/srv/x";
                Click(main, "AddDownloadFolderMap");
                // Mappings are listed in the order they were added.
                Assert.Equal(new[] { ".dat -> /srv/dat", "_x.dat -> /srv/x" }, masks.Items.Cast<string>());

                masks.SelectedItem = ".dat -> /srv/dat";
                // Edit fills the mask and folder boxes from the selected mapping. After the folder
                // is changed and added again, only one .dat entry is left, so the old mapping is
                // not kept alongside the new one.
                Click(main, "EditMaksToFolder");
                Assert.Equal(".dat", mask.Text);
                Assert.Equal("/srv/dat", folder.Text);
                folder.Text = "/srv/other";
                Click(main, "AddDownloadFolderMap");

                masks.SelectedItem = "_x.dat -> /srv/x";
                Click(main, "DeletemaskToFolder");
                Assert.Equal(new[] { ".dat -> /srv/other" }, masks.Items.Cast<string>());
                Click(main, "Save");
            }

            var tuc = new XmlDocument();
            tuc.Load(box.Tuc);
            // MaskToFolder is stored in the .tuc as one JSON object string, mapping each mask to
            // its folder.
            var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(tuc.SelectSingleNode("/settings/setting[@name='MaskToFolder']/value").InnerText);
            Assert.Equal(new Dictionary<string, string> { { ".dat", "/srv/other" } }, saved);
        }

        [Fact]
        public void HelpButtonOpensHelp()
        {
            string helpText = null;
            using (var main = OpenWindow())
            using (var timer = new Timer { Interval = 200 })
            {
                // WinForms timer ticks run on this thread, so the handler can touch the help
                // form's controls directly.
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
                // If Help is shown modally, Click returns only once the help form has closed. The
                // timer, ticking inside that modal loop, reads the text and presses OK.
                Click(main, "Help");
            }
            Assert.Contains("Usage: CaltaTix.exe", helpText);
            // Pressing OK must close the help form, not only hide it behind the window.
            Assert.Empty(Application.OpenForms.OfType<CaltaTix.Help>());
        }
    
        string TestComms(params string[] settings)
        {
            using (var main = OpenWindow(box.ServerSettings(settings)))
            {
                var status = Find<Label>(main, "TestCommsStatus");
                Click(main, "TestComms");
                // WaitFor throws TimeoutException after 60 seconds if the status label never
                // shows, so a hung check fails instead of blocking the run.
                WaitFor(() => status.Visible);
                return status.Text;
            }
        }

        [Fact]
        public void TestCommsPassesOrShowsTheError()
        {
            box.StartServer();
            // Each call opens its own window. A bad token gives the server's message, and a proxy
            // port that is not a number gives the proxy error.
            Assert.Equal("Pass.", TestComms());
            Assert.Equal("Invalid token - The auth token is not known to Caltarex", TestComms("Token", "wrong"));
            Assert.Equal("Error while syncing: Invalid proxy settings, please check", TestComms("EnableProxy", "True", "ProxyPort", "abc"));
        }

        string UploadNow(params string[] settings)
        {
            using (var main = OpenWindow(box.ServerSettings(settings)))
            {
                Click(main, "Upload");
                WaitFor(() => Find<Label>(main, "ProgressStatus").Text == "Finished");
                var status = Find<Label>(main, "TestCommsStatus");
                // Null means the upload ended without an error label showing.
                return status.Visible ? status.Text : null;
            }
        }

        [Fact]
        public void UploadNowSendsFilesOrShowsTheError()
        {
            box.StartServer();
            box.Make("a.csv");
            // With the wrong token, the error is shown and the server receives nothing. Names
            // returns an empty array while the received folder does not exist.
            Assert.Equal("Invalid token - The auth token is not known to Caltarex", UploadNow("Token", "wrong"));
            Assert.Empty(box.Names("server", "received"));
            // With the correct token, the same a.csv arrives under its own name.
            Assert.Null(UploadNow());
            Assert.Equal(new[] { "a.csv" }, box.Names("server", "received"));
        }

        [Fact]
        public void WindowDownloadAcksOnlyWhenAsked()
        {
            box.StartServer();
            box.Make("server", "outbox", "r1.csv");
            string down = Path.Combine(box.Dir, "down");
            Directory.CreateDirectory(down);
            // Sync reads Properties.Settings.Default, so writing the .tuc and reloading it is
            // enough without opening a window. Empty patterns leave FilesToInclude empty.
            box.WriteTuc(new string[0], box.ServerSettings("Folder", box.Dir, "DownloadFolder", down));
            // BackgroundWorker.ReportProgress throws unless WorkerReportsProgress is true. The
            // worker is never run; it only takes the progress reports.
            var reporter = new WorkerProgressReporter(new BackgroundWorker { WorkerReportsProgress = true });

            // As DownloadWorkerThread_DoWork does after "No", then "Yes".
            Properties.Settings.Default.Ack = false;
            // A null SyncResult means success.
            Sync.DownloadFromCaltarex(reporter);
            Assert.Null(Sync.SyncResult);
            Assert.Equal(new[] { "r1.csv" }, box.Names("down"));
            // With Ack false, the file is downloaded but left in the server's outbox, so it is
            // offered again.
            Assert.Equal(new[] { "r1.csv" }, box.Names("server", "outbox"));

            Properties.Settings.Default.Ack = true;
            Sync.DownloadFromCaltarex(reporter);
            Assert.Null(Sync.SyncResult);
            // The second download finds r1.csv already in down and saves the new copy as r1-1.csv.
            // Because Ack is true, the server moves the original to exported.
            Assert.Equal(new[] { "r1-1.csv", "r1.csv" }, box.Names("down"));
            Assert.Equal(new[] { "r1.csv" }, box.Names("server", "exported"));

            Sync.DownloadFromCaltarex(reporter);
            // The outbox is now empty, so a third call reports that there is nothing to download.
            Assert.Equal("No available downloads", Sync.SyncResult);

            // Download, then Yes, with a wrong token shows the error under Download.
            using (var main = OpenWindow(box.ServerSettings("Token", "wrong")))
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // Any open form other than main is taken to be the question the Download
                    // button asks.
                    var question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != main);
                    if (question != null)
                    {
                        timer.Stop();
                        // Invoke runs the click on the thread that owns the question form. That
                        // may not be the thread the timer ticks on. Single throws unless there is
                        // exactly one Yes button.
                        question.Invoke((Action)(() => question.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick()));
                    }
                };
                timer.Start();
                Find<TabControl>(main, "UpDownTab").SelectedIndex = 1;
                var status = Find<Label>(main, "DownloadStatus");
                Click(main, "Download");
                WaitFor(() => Find<Label>(main, "ProgressStatus").Text == "Finished");
                Assert.True(status.Visible);
                // The error is shown under Download, in DownloadStatus, not under TestCommsStatus.
                Assert.StartsWith("Error while downloading file:", status.Text);
            }
        }

        [Fact]
        public void WindowDownloadSavesAnEntryWithoutTypeOrAckAsAPlainFile()
        {
            box.StartServer();
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(box.Server.Root, "outbox", "bundle.zip"))))
            {
                // The archive holds one empty entry, so only its name can be checked after
                // unzipping.
                zip.PutNextEntry(new ZipEntry("z.txt"));
            }
            box.Make("server", "outbox", "plain.dat");
            // The listing, served as a file: its second entry has neither type nor ack.
            File.WriteAllText(Path.Combine(box.Server.Root, "outbox", "list.json"), "{\"downloads\":[{\"download\":\"/files/bundle.zip?auth=tok123\",\"ack\":\"/ack/bundle.zip?auth=tok123\",\"type\":\"zip\"},"
                + "{\"download\":\"/files/plain.dat?auth=tok123\"}]}");
            string down = Path.Combine(box.Dir, "down");
            Directory.CreateDirectory(down);
            // AckUrl points at list.json. The download listing the program asks for by AckUrl plus
            // the token is this file, which avoids the server's own list. AckUrl comes first in
            // the settings, so it overrides the value in ServerSettings.
            box.WriteTuc(new string[0], box.ServerSettings("AckUrl", box.Server.Url + "/files/list.json?auth=", "Folder", box.Dir, "DownloadFolder", down, "Unzip", "True"));

            // As DownloadWorkerThread_DoWork does after "No".
            Properties.Settings.Default.Ack = false;
            Sync.DownloadFromCaltarex(new WorkerProgressReporter(new BackgroundWorker { WorkerReportsProgress = true }));

            Assert.Null(Sync.SyncResult);
            // Because Unzip is True, the zip entry z.txt appears in place of bundle.zip. The entry
            // with no type and no ack is saved under its own name.
            Assert.Equal(new[] { "plain.dat", "z.txt" }, box.Names("down"));
            Assert.Equal("content of plain.dat", File.ReadAllText(Path.Combine(down, "plain.dat")));
        }

        [Fact]
        public void UploadLogsSendsTheLogFile()
        {
            box.StartServer();
            // As Program configures logging before it opens the window.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(Exe), "log.xml")));
            try
            {
                LogManager.GetLogger(typeof(WindowTests)).Info("before the upload");
                using (var main = OpenWindow(box.ServerSettings()))
                {
                    Click(main, "UploadLogs");
                    WaitFor(() => Find<Label>(main, "ProgressStatus").Text == "Finished");
                    Assert.False(Find<Label>(main, "LogStatus").Visible);
                }
            }
            finally
            {
                // Resetting in finally keeps later tests from writing to this log setup, even when
                // an assertion fails.
                LogManager.ResetConfiguration();
            }
            // The server stores the uploaded log under logs as temuploader.log.
            Assert.Contains("before the upload", File.ReadAllText(Path.Combine(box.Server.Root, "logs", "temuploader.log")));
        }
    
        /// <summary>
        /// Clicks button and answers the file dialog it opens with the name of file, in the folder
        /// the dialog is first set to, as a user would browse to it.
        /// </summary>
        static void ClickAndAnswerFileDialog(Main main, string button, string dialogField, string file)
        {
            // The dialog is a private field of Main, reached by reflection. Setting
            // InitialDirectory lets the test type only the file name.
            var fileDialog = (FileDialog)typeof(Main).GetField(dialogField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
            fileDialog.InitialDirectory = Path.GetDirectoryName(file);
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // Mono's own dialog: a file name box beside the filter box, and an Open or Save button.
                    var controls = Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).SelectMany(f => f.Controls.Cast<Control>()).ToArray();
                    // The name box is the ComboBox whose text is not the filter name. The exact
                    // type check skips controls of derived types.
                    var name = controls.FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.Text != "CaltaTix Config");
                    var answer = controls.OfType<Button>().FirstOrDefault(b => b.Text == "Open" || b.Text == "Save");
                    // The timer keeps trying every 200 ms until both the name box and the button
                    // exist, then stops so it answers only once.
                    if (name != null && answer != null)
                    {
                        timer.Stop();
                        name.Text = Path.GetFileName(file);
                        answer.PerformClick();
                    }
                };
                timer.Start();
                // Click blocks while the dialog is modal, and the timer ticks inside that loop.
                Click(main, button);
            }
        }

        [Fact]
        public void OpenLoadsAnotherTucAndSaveAsWritesItToANewOne()
        {
            // other.tuc is written by WriteTuc and then moved. OpenWindow writes a fresh test.tuc,
            // so the window starts from different settings than the file it will open.
            string other = Path.Combine(box.Dir, "other.tuc"), copy = Path.Combine(box.Dir, "copy.tuc");
            box.WriteTuc(new[] { "*.txt" }, "Token", "othertok", "Folder", "/srv/other", "MaskToFolder", "{\".b\":\"/two\"}", "RestURL", "https://au.caltarex.com/rest");
            File.Move(box.Tuc, other);
            using (var main = OpenWindow("MultipleConfigs", "True", "MaskToFolder", "{\".a\":\"/one\"}"))
            {
                // Opening other.tuc replaces the window's patterns and masks with that file's
                // values.
                ClickAndAnswerFileDialog(main, "BrowseFile", "OpenConfigFile", other);
                // Mono's bindings don't show reloaded settings in the text boxes; the settings hold them.
                Assert.Equal("othertok", Properties.Settings.Default.Token);
                Assert.Equal(new[] { "*.txt" }, Patterns(main));
                Assert.Equal(new[] { ".b->/two" }, Find<ListBox>(main, "MaskToFolder").Items.Cast<string>());
                // Save after Open writes back to other.tuc and keeps its .b mask and AU RestURL,
                // not the values the window started with.
                Click(main, "Save");

                // Save As writes the loaded settings to copy.tuc, including Token, Folder and the
                // one pattern.
                ClickAndAnswerFileDialog(main, "SaveAs", "SaveConfigFile", copy);
            }

            var saved = new XmlDocument();
            saved.Load(other);
            Assert.Equal(new Dictionary<string, string> { { ".b", "/two" } }, JsonConvert.DeserializeObject<Dictionary<string, string>>(saved.SelectSingleNode("/settings/setting[@name='MaskToFolder']/value").InnerText));
            Assert.Equal("https://au.caltarex.com/rest", saved.SelectSingleNode("/settings/setting[@name='RestURL']/value").InnerText);

            var tuc = new XmlDocument();
            tuc.Load(copy);
            Assert.Equal("othertok", tuc.SelectSingleNode("/settings/setting[@name='Token']/value").InnerText);
            Assert.Equal("/srv/other", tuc.SelectSingleNode("/settings/setting[@name='Folder']/value").InnerText);
            Assert.Equal("*.txt", tuc.SelectSingleNode("/settings/setting[@name='FilesToInclude']/value/ArrayOfString/string").InnerText);
        }
    }
}
