/*
 * Entry point that chooses one of three modes from the command line: background upload (-p),
 * download (-d or -a), or the Windows Forms GUI. Before parsing, it forces TLS 1.2, reads a
 * machine-wide App.config whose "AppSettings" flag picks the folder for default.tuc, and
 * configures log4net from log.xml. Settings are read from the file named by
 * Properties.Settings.Default.Context["filename"]. That entry must be set before each Reload, and
 * ApplyRegion must run after each Reload. The exit code is 0 except in upload mode, where a
 * non-null result from SyncToCaltarex gives 1.
 */
namespace CaltaTix
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using NDesk.Options;
    using System.Security.Authentication;
    using System.Net;
    using System.Reflection;
    using log4net;
    using log4net.Appender;
    using log4net.Repository.Hierarchy;

    static class Program
    {
        /// <summary>
        /// Directory of the executing assembly's first module, so log.xml is found beside the
        /// executable whatever the working directory is.
        /// </summary>
        static readonly string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        public const string Version = "1.2.14";
        /// <summary>
        /// Fixed machine-wide path, read for every user who runs the program.
        /// </summary>
        private const string AppConfigLocation = @"C:\ProgramData\Caltarex\App.config";

        // Anything before 1.2 is not secure
        const SslProtocols _Tls12 = SslProtocols.Tls12;
        const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        /// <summary>
        /// The "AppSettings" entry from that file; null counts as false, and any other value goes
        /// through Boolean.Parse, which throws unless it is "true" or "false".
        /// </summary>
        private static KeyValueConfigurationElement appSettings;
        /// <summary>
        /// Folder holding default.tuc: per-user application data under the product name, or the
        /// shared ProgramData folder when the flag is true.
        /// </summary>
        private static string tucPath;
        private static ILog log;

        [STAThread]
        static int Main(string[] args)
        {
            bool process = false;
            bool showHelp = false;
            bool ack = false;
            bool sendLogs = false;
            bool doNotZip = false;
            string url = null;
            string outputFilename = null;
            string context = null;
            // Passed to DownloadFromCaltarex; -r with a non-numeric value makes int.Parse throw
            // during option parsing.
            int retryAfterFail = 1;

            // add this so that all communication is secure
            ServicePointManager.SecurityProtocol = Tls12;

            ExeConfigurationFileMap map = new ExeConfigurationFileMap();

            map.ExeConfigFilename = AppConfigLocation;

            var appconfig = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            appSettings = appconfig.AppSettings.Settings["AppSettings"];
           
            tucPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.ProductName);
            if (appSettings != null && Boolean.Parse(appSettings.Value))
            {
                tucPath = @"C:\ProgramData\Caltarex";
            }
            // Set before any setting is read, so the first access loads default.tuc from tucPath.
            Properties.Settings.Default.Context["filename"] = Path.Combine(tucPath, "default.tuc");

            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(appPath, "log.xml")));
            log = LogManager.GetLogger(typeof(Program));

            var p = new OptionSet {
                { "p|process", "Process uploads in background", v => process = v != null },
                { "d|download=", "The {URL} to download from", v => url = v },
                { "a|ack", "You will send an acknowledgement once the file is downloaded", v => ack = v != null },
                { "O|output=", "The {FILENAME} to save as", v => outputFilename = v },
                { "h|help", "Show this message and exit", v => showHelp = v != null },
                { "c|context=", "Set which context settings you would like to use", v => context = v },
                { "l|log", "Send log files if download fails ", v => sendLogs = v != null },
                { "r|retry=", "Number of times to attempt download if download fails ", v => retryAfterFail = v != null ? int.Parse(v) : 1 },
                { "nz|nozip", "Do not zip file on upload", v => doNotZip = v != null }
            };

            // Parse returns the arguments that match no option. The first is a settings file in
            // upload mode, or a target folder in download mode.
            List<string> extra = p.Parse(args);

            // Help takes priority over every other option and never touches the network.
            if (showHelp)
            {
                ConsoleHelper.CreateConsole();

                ShowHelp(p);

                ConsoleHelper.DestroyConsole();

                return 0;
            }

            // -a replaces any -d URL with AckUrl plus Token. Reload makes both come from the
            // settings file, and the region's host is applied before the URL is built.
            if (ack)
            {
                Properties.Settings.Default.Reload();
                ApplyRegion();
                url = Properties.Settings.Default.AckUrl + Properties.Settings.Default.Token;
            }
            // Null when no extra argument is given; File.Exists and Directory.Exists return false
            // for null rather than throwing.
            var filename = extra.Count > 0 ? extra[0] : null;

            if (process || url != null)
            {


                // Only in the console modes, and only when the shared flag is true, is the log
                // moved to the configured LogFolder.
                if (appSettings != null && Boolean.Parse(appSettings.Value))
                {
                    KeyValueConfigurationElement appSettingsLogFolder = appconfig.AppSettings.Settings["LogFolder"];
                    if (appSettingsLogFolder != null && !string.IsNullOrEmpty(appSettingsLogFolder.Value))
                    {
                        var hierarchy = (Hierarchy)LogManager.GetRepository();
                        SwitchLogPath(hierarchy, appSettingsLogFolder.Value);
                    }
                }
            }

            if (process)
            {
                ConsoleHelper.CreateConsole();

                log.Debug("Starting CaltaTix " + Program.Version);

               
                // If both exist, the context file wins over the extra argument, even though the
                // extra argument is what gets logged. Example: -p -c a.tuc b.tuc reads a.tuc.
                // After Reload, DoNotZip from the file or -nz turns zipping off.
                if (File.Exists(filename) || File.Exists(context))
                {
                    log.DebugFormat("Using {0} as filename", filename);
                    Properties.Settings.Default.Context["filename"] = File.Exists(context) ? context : filename;
                    Properties.Settings.Default.Reload();
                    doNotZip = Properties.Settings.Default.DoNotZip || doNotZip;
                }
                // Runs even without a Reload, so the region of default.tuc still applies.
                ApplyRegion();

                var result = Sync.SyncToCaltarex(new ConsoleProgressReporter(), doNotZip);

                ConsoleHelper.DestroyConsole();

                return null == result ? 0 : 1;
            }

            if (null != url)
            {
                ConsoleHelper.CreateConsole();

                log.Debug("Starting CaltaTix " + Program.Version);

                // Fallback order: DownloadFolder, then Folder, then the current directory.
                var folder = Properties.Settings.Default.DownloadFolder ?? Properties.Settings.Default.Folder ?? System.Environment.CurrentDirectory;
                // An existing context file overrides any -d URL with that file's AckUrl plus
                // Token, even without -a. The folder then comes from Folder, not DownloadFolder.
                if (File.Exists(context))
                {
                    log.DebugFormat("Using {0} as tuc filename", context);
                    Properties.Settings.Default.Context["filename"] = context;
                    Properties.Settings.Default.Reload();
                    ApplyRegion();
                    url = Properties.Settings.Default.AckUrl + Properties.Settings.Default.Token;
                    folder = Properties.Settings.Default.Folder ?? System.Environment.CurrentDirectory;
                    doNotZip = Properties.Settings.Default.DoNotZip || doNotZip;
                }

                // An extra argument that names an existing directory overrides every folder chosen
                // above.
                if (Directory.Exists(filename))
                {
                    folder = filename;
                }

                var result = Sync.DownloadFromCaltarex(new ConsoleProgressReporter(), url, folder, outputFilename, ack, false, retryAfterFail);

                ConsoleHelper.DestroyConsole();

                // Logs are uploaded only when -l was given and the download returned a non-empty
                // string. For example, a result of "timeout" with -l uploads, while an empty
                // result does not.
                if (!(string.IsNullOrEmpty(result) || !sendLogs))
                {
                    // WorkerReportsProgress must be true, because WorkerProgressReporter calls
                    // BackgroundWorker.ReportProgress, which throws otherwise.
                    Sync.UploadLogs(new WorkerProgressReporter(new BackgroundWorker { WorkerReportsProgress = true }));
                }
            }
            else
            {
                // GUI mode creates no console. A context file here only sets the filename, with no
                // Reload or ApplyRegion.
                log.Debug("Starting CaltaTix " + Program.Version);
                if (File.Exists(context))
                {
                    log.DebugFormat("Using {0} as tuc filename", context);
                    Properties.Settings.Default.Context["filename"] = context;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the Main form closes, after which Main returns 0.
                Application.Run(new Main());
            }

            return 0;
        }

        /// <summary>
        /// Prints usage and the option table to the console that the caller created beforehand.
        /// </summary>
        static void ShowHelp(OptionSet s)
        {
            Console.WriteLine("Usage: CaltaTix.exe [options] [configsfile]");
            Console.WriteLine();
            Console.WriteLine("Running without parameters will open up the GUI. Pass in a configs file location for process to allow for multiple configurations.");
            Console.WriteLine();

            // output the options
            s.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Points RestURL, BaseURL and AckUrl at the host of a region other than EU. Reload
        /// discards it, so it follows each Reload of the settings file in use.
        /// </summary>
        static void ApplyRegion()
        {
            string region = Properties.Settings.Default.Region;
            if (!string.IsNullOrEmpty(region) && !region.Equals("EU"))
            {
                Properties.Settings.Default.RestURL = Properties.Settings.Default.RestURL.Replace("www.", region.ToLower()+ ".").Replace("eu.", region.ToLower() + ".").Replace("au.", region.ToLower() + ".").Replace("us.", region.ToLower() + ".");
                Properties.Settings.Default.BaseURL = Properties.Settings.Default.BaseURL.Replace("www.", region.ToLower() + ".").Replace("eu.", region.ToLower() + ".").Replace("au.", region.ToLower() + ".").Replace("us.", region.ToLower() + ".");
                Properties.Settings.Default.AckUrl = Properties.Settings.Default.AckUrl.Replace("www.", region.ToLower() + ".").Replace("eu.", region.ToLower() + ".").Replace("au.", region.ToLower() + ".").Replace("us.", region.ToLower() + ".");
            }
        }

        /// <summary>
        /// Retargets only the first FileAppender on the root logger to temuploader.log in the given
        /// folder. ActivateOptions makes it reopen at the new path; appenders on other loggers keep
        /// their files.
        /// </summary>
        public static void SwitchLogPath(Hierarchy h, string folder)
        {
            foreach (var a in h.Root.Appenders)
            {
                if (a is FileAppender)
                {
                    FileAppender fileAppender = (FileAppender)a;
                    fileAppender.File = Path.Combine(folder, "temuploader.log");
                    fileAppender.ActivateOptions();
                    break;
                }
            }
        }

    }
}
