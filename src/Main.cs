/*
 * A Windows Forms window that edits the application's Properties settings and starts transfer jobs
 * against a remote service. Most controls are two-way bound to Settings.Default, so edits reach
 * the settings in memory at once. At startup the values come either from the user settings or,
 * when the machine-wide config file's "AppSettings" key is true, from that file's appSettings.
 * Save persists the user settings and then copies every setting into that same file. Test, upload,
 * download and log upload each run on their own BackgroundWorker, which locks ControlPanel while
 * it runs and afterwards shows Sync.SyncResult when it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Net;
using System.Security.Authentication;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Settings = CaltaTix.Properties.Settings;

namespace CaltaTix
{
	/// <summary>
	/// Implements INotifyPropertyChanged so that the ConfigPath label, bound to ConfigFile, reads
	/// the property again whenever PropertyChanged is raised for it.
	/// </summary>
	public class Main : Form, INotifyPropertyChanged
	{
		/// <summary>
		/// The constructor reads this file and SaveAppConfigSettings writes it, both through an
		/// ExeConfigurationFileMap, so both always work on the same file.
		/// </summary>
		private const string AppConfigLocation = @"C:\ProgramData\Caltarex\App.config";

		#region security layer settings

		private const SslProtocols _Tls12 = SslProtocols.Tls12;
		private const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;

		#endregion

		#region windows form generated items

		private Label APITokenLabel;
		private MaskedTextBox Token;
		private Label FolderLabel;
		private MaskedTextBox Folder;
		private Button Browse;
		private Button Save;
		private Button Cancel;
		private Button Upload;
		private Button TestComms;
		private Label TestLabel;
		private Label UploadLabel;
		private GroupBox ProxyBox;
		private Label ProxyPassLabel;
		private Label ProxyUserLabel;
		private Label ProxyPortLabel;
		private Label ProxyURLLabel;
		private CheckBox EnableProxy;
		private TextBox ProxyPass;
		private TextBox ProxyUser;
		private TextBox ProxyPort;
		private TextBox ProxyURL;
		protected internal FolderBrowserDialog FolderPath;
		private TextBox FileString;
		private Button Add;
		private PictureBox Logo;
		private Button Edit;
		private Button Remove;
		private Label TestCommsStatus;
		private GroupBox FileSettings;
		private Label Version;
		private Label VersionLabel;
		private Label label1;
		private ToolTip Tip;
		private ProgressBar LoadingBar;
		private BackgroundWorker UploadWorkerThread;
		private BackgroundWorker TestSyncWorker;
		private Label ProgressStatus;
		private Panel ControlPanel;
		private Button Help;
		private Label ConfigPath;
		private Button BrowseFile;
		private OpenFileDialog OpenConfigFile;
		private SaveFileDialog SaveConfigFile;
		private GroupBox Configuration;
		private Button SaveAs;
		private ListBox FilesToInclude;
		private Label MultipleConfigText;
		private CheckBox MultipleConfigs;
		private Label SiteUrl;
		private TextBox ProxyDomain;
		private Label ProxyDomainLabel;
		private CheckBox IndividualFiles;
		private CheckBox Archive;
		private BindingSource checkBoxBindingSource;
		private TabControl UpDownTab;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private GroupBox groupBox1;
		private TextBox DownloadFileMask;
		private ListBox MaskToFolder;
		private Button AddDownloadFolderMap;
		private Button DownloadFolderButton;
		private TextBox DownloadFolder;
		private Panel MultipleDownloadPanel;
		private CheckBox MultipleDownloadFolders;
		private Button DeletemaskToFolder;
		private Button EditMaksToFolder;
		private CheckBox Unzip;
		private Button Download;
		private BackgroundWorker DownloadWorkerThread;
		private MenuStrip menuStrip1;
		private Label DownloadStatus;
		private Label LogLbl;
		private Button UploadLogs;
		private BackgroundWorker UploadLogsThread;
		private Label LogStatus;
		private CheckBox AppSettings;
		private Button BrwseLogs;
		private MaskedTextBox LogFolder;
		private CheckBox DoNotZip;
		private ComboBox regionCB;

		/// <summary>
		/// Owns the tooltip and the binding source, and is disposed in Dispose.
		/// </summary>
		private IContainer components = null;

		/// <summary>
		/// Maps a download file mask to a folder. The MaskToFolder list box shows each pair as
		/// text, and the add, edit and delete handlers keep the two in step; Save_Click writes this
		/// map to settings as indented JSON.
		/// </summary>
		private Dictionary<string, string> maskToFolder = new Dictionary<string, string>();

		public Main()
		{
			#region Tls12 Setting
			// Sets the process-wide protocol to TLS 1.2 before any request this form starts.
			ServicePointManager.SecurityProtocol = Tls12;
			#endregion

			InitializeComponent();
			// These bindings make the proxy box follow EnableProxy, the configuration group follow
			// MultipleConfigs, and the path label follow ConfigFile.
			ProxyBox.DataBindings.Add("Enabled", EnableProxy, "Checked");
			Configuration.DataBindings.Add("Enabled", MultipleConfigs, "Checked");
			ConfigPath.DataBindings.Add("Text", this, "ConfigFile");

			XmlConfigurator.Configure();
			// The cast to Hierarchy is needed because Program.SwitchLogPath takes the log4net
			// hierarchy.
			var hierarchy = (Hierarchy) LogManager.GetRepository();
			var fileToLoad = new ExeConfigurationFileMap();
			fileToLoad.ExeConfigFilename = AppConfigLocation;
			var config = ConfigurationManager.OpenMappedExeConfiguration(fileToLoad, ConfigurationUserLevel.None);

			var appConfigSetting = config.AppSettings.Settings["AppSettings"];
			// Boolean.Parse accepts only "true" or "false" in any case and throws on any other
			// value; a missing key or "false" falls through to the user settings.
			if (appConfigSetting != null && Boolean.Parse(appConfigSetting.Value))
			{
				LoadFromAppSettings(config, hierarchy);
			}
			else
			{
				// The list binds straight to the settings' StringCollection, so the Add, Edit and
				// Remove handlers change that collection when they cast DataSource back.
				FilesToInclude.DataSource = Settings.Default.FilesToInclude;
				maskToFolder = new Dictionary<string, string>();
				// Entries are shown as "key->value" with no spaces, while AddDownloadFolderMap
				// writes " -> ". The edit and delete handlers split on "->" and trim, so both
				// forms parse.
				var maskToFolderList = JsonConvert.DeserializeObject<Dictionary<string, string>>(Settings.Default.MaskToFolder);
				if (maskToFolderList != null)
				{
					maskToFolder = maskToFolderList;
					foreach (var item in maskToFolder)
						MaskToFolder.Items.Add(item.Key + "->" + item.Value);
				}
				if (!string.IsNullOrEmpty(Settings.Default.LogFolder))
					Program.SwitchLogPath(hierarchy, Settings.Default.LogFolder);
			}
			// InitializeComponent sets Checked before it attaches CheckedChanged, so the panel's
			// enabled state must be set here for the initial value.
			if (MultipleDownloadFolders.Checked)
				MultipleDownloadPanel.Enabled = true;

			// Set the version
			Version.Text = Program.Version;

			Tip.SetToolTip(Folder, "Folder which contains the files to be synced to Caltarex");

			// With no region stored, index 0 ("EU") is selected, which raises
			// regionCB_SelectedIndexChanged.
			if (String.IsNullOrEmpty(Settings.Default.Region))
			{
				regionCB.SelectedIndex = 0;
			}
			else
			{
				string lowerString = Settings.Default.Region.ToLower();
				var region = lowerString.Equals("eu") ? "www." : lowerString + ".";
				SiteUrl.Text = SiteUrl.Text.Replace("www", lowerString)
				.Replace("www.", region)
				.Replace("eu.", region)
				.Replace("au.", region)
				.Replace("us.", region)
				.Replace("ca.", region);

				// These URL changes stay in memory until Settings.Default.Save runs.
				Settings.Default.RestURL = Settings.Default.RestURL.Replace("www.", region)
				.Replace("eu.", region)
				.Replace("au.", region)
				.Replace("us.", region)
				.Replace("ca.", region);

				Settings.Default.BaseURL = Settings.Default.BaseURL.Replace("www.", region)
				.Replace("eu.", region)
				.Replace("au.", region)
				.Replace("us.", region)
				.Replace("ca.", region);

				Settings.Default.AckUrl = Settings.Default.AckUrl.Replace("www.", region)
				.Replace("eu.", region)
				.Replace("au.", region)
				.Replace("us.", region)
				.Replace("ca.", region);
			}
		}

		/// <summary>
		/// Builds the layout. Bindings use DataSourceUpdateMode.OnPropertyChanged, so each
		/// keystroke or check reaches Settings.Default. The AppSettings check box has no binding:
		/// its value is only read in SaveAppConfigSettings. The worker events are wired here as
		/// well.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			var resources = new ComponentResourceManager(typeof(Main));
			APITokenLabel = new Label();
			FolderPath = new FolderBrowserDialog();
			FolderLabel = new Label();
			Browse = new Button();
			Save = new Button();
			Cancel = new Button();
			Upload = new Button();
			TestComms = new Button();
			TestLabel = new Label();
			UploadLabel = new Label();
			ProxyBox = new GroupBox();
			DownloadStatus = new Label();
			ProxyDomain = new TextBox();
			ProxyDomainLabel = new Label();
			ProxyPass = new TextBox();
			ProxyUser = new TextBox();
			ProxyPort = new TextBox();
			ProxyURL = new TextBox();
			ProxyPassLabel = new Label();
			ProxyUserLabel = new Label();
			ProxyPortLabel = new Label();
			ProxyURLLabel = new Label();
			FileString = new TextBox();
			Add = new Button();
			Logo = new PictureBox();
			Edit = new Button();
			Remove = new Button();
			TestCommsStatus = new Label();
			FileSettings = new GroupBox();
			DoNotZip = new CheckBox();
			AppSettings = new CheckBox();
			Archive = new CheckBox();
			IndividualFiles = new CheckBox();
			FilesToInclude = new ListBox();
			Version = new Label();
			VersionLabel = new Label();
			label1 = new Label();
			Tip = new ToolTip(components);
			LoadingBar = new ProgressBar();
			UploadWorkerThread = new BackgroundWorker();
			TestSyncWorker = new BackgroundWorker();
			ProgressStatus = new Label();
			ControlPanel = new Panel();
			regionCB = new ComboBox();
			LogFolder = new MaskedTextBox();
			BrwseLogs = new Button();
			LogStatus = new Label();
			LogLbl = new Label();
			UploadLogs = new Button();
			UpDownTab = new TabControl();
			tabPage1 = new TabPage();
			tabPage2 = new TabPage();
			groupBox1 = new GroupBox();
			Download = new Button();
			Unzip = new CheckBox();
			MultipleDownloadFolders = new CheckBox();
			MultipleDownloadPanel = new Panel();
			DeletemaskToFolder = new Button();
			EditMaksToFolder = new Button();
			DownloadFileMask = new TextBox();
			AddDownloadFolderMap = new Button();
			MaskToFolder = new ListBox();
			DownloadFolderButton = new Button();
			DownloadFolder = new TextBox();
			SiteUrl = new Label();
			MultipleConfigText = new Label();
			Configuration = new GroupBox();
			ConfigPath = new Label();
			SaveAs = new Button();
			BrowseFile = new Button();
			MultipleConfigs = new CheckBox();
			Help = new Button();
			EnableProxy = new CheckBox();
			Folder = new MaskedTextBox();
			Token = new MaskedTextBox();
			menuStrip1 = new MenuStrip();
			OpenConfigFile = new OpenFileDialog();
			SaveConfigFile = new SaveFileDialog();
			checkBoxBindingSource = new BindingSource(components);
			DownloadWorkerThread = new BackgroundWorker();
			UploadLogsThread = new BackgroundWorker();
			ProxyBox.SuspendLayout();
			((ISupportInitialize)Logo).BeginInit();
			FileSettings.SuspendLayout();
			ControlPanel.SuspendLayout();
			UpDownTab.SuspendLayout();
			tabPage1.SuspendLayout();
			tabPage2.SuspendLayout();
			groupBox1.SuspendLayout();
			MultipleDownloadPanel.SuspendLayout();
			Configuration.SuspendLayout();
			((ISupportInitialize)checkBoxBindingSource).BeginInit();
			SuspendLayout();
			//
			// APITokenLabel
			//
			APITokenLabel.AutoSize = true;
			APITokenLabel.Location = new Point(12, 81);
			APITokenLabel.Name = "APITokenLabel";
			APITokenLabel.Size = new Size(58, 13);
			APITokenLabel.TabIndex = 0;
			APITokenLabel.Text = "API Token";
			//
			// FolderLabel
			//
			FolderLabel.AutoSize = true;
			FolderLabel.Location = new Point(12, 112);
			FolderLabel.Name = "FolderLabel";
			FolderLabel.Size = new Size(36, 13);
			FolderLabel.TabIndex = 2;
			FolderLabel.Text = "Folder";
			//
			// Browse
			//
			Browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			Browse.Location = new Point(538, 106);
			Browse.Name = "Browse";
			Browse.Size = new Size(75, 23);
			Browse.TabIndex = 4;
			Browse.Text = "Browse";
			Browse.UseVisualStyleBackColor = true;
			Browse.Click += Browse_Click;
			//
			// Save
			//
			Save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			Save.Location = new Point(538, 6);
			Save.Name = "Save";
			Save.Size = new Size(75, 23);
			Save.TabIndex = 5;
			Save.Text = "Save";
			Save.UseVisualStyleBackColor = true;
			Save.Click += Save_Click;
			//
			// Cancel
			//
			Cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			Cancel.DialogResult = DialogResult.Cancel;
			Cancel.Location = new Point(538, 35);
			Cancel.Name = "Cancel";
			Cancel.Size = new Size(75, 23);
			Cancel.TabIndex = 6;
			Cancel.Text = "Cancel";
			Cancel.UseVisualStyleBackColor = true;
			Cancel.Click += Cancel_Click;
			//
			// Upload
			//
			Upload.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			Upload.Location = new Point(10, 593);
			Upload.Name = "Upload";
			Upload.Size = new Size(75, 23);
			Upload.TabIndex = 7;
			Upload.Text = "Upload Now";
			Upload.UseVisualStyleBackColor = true;
			Upload.Click += Upload_Click;
			//
			// TestComms
			//
			TestComms.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			TestComms.Location = new Point(10, 564);
			TestComms.Name = "TestComms";
			TestComms.Size = new Size(75, 23);
			TestComms.TabIndex = 8;
			TestComms.Text = "Test Comms";
			TestComms.UseVisualStyleBackColor = true;
			TestComms.Click += TestComms_Click;
			//
			// TestLabel
			//
			TestLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			TestLabel.AutoSize = true;
			TestLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
			TestLabel.ForeColor = SystemColors.ControlDark;
			TestLabel.Location = new Point(91, 569);
			TestLabel.Name = "TestLabel";
			TestLabel.Size = new Size(103, 13);
			TestLabel.TabIndex = 9;
			TestLabel.Text = "Test current settings";
			//
			// UploadLabel
			//
			UploadLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			UploadLabel.AutoSize = true;
			UploadLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
			UploadLabel.ForeColor = SystemColors.ControlDark;
			UploadLabel.Location = new Point(93, 598);
			UploadLabel.Name = "UploadLabel";
			UploadLabel.Size = new Size(198, 13);
			UploadLabel.TabIndex = 10;
			UploadLabel.Text = "Upload all matching files to Caltarex now";
			//
			// ProxyBox
			//
			ProxyBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ProxyBox.Controls.Add(DownloadStatus);
			ProxyBox.Controls.Add(ProxyDomain);
			ProxyBox.Controls.Add(ProxyDomainLabel);
			ProxyBox.Controls.Add(ProxyPass);
			ProxyBox.Controls.Add(ProxyUser);
			ProxyBox.Controls.Add(ProxyPort);
			ProxyBox.Controls.Add(ProxyURL);
			ProxyBox.Controls.Add(ProxyPassLabel);
			ProxyBox.Controls.Add(ProxyUserLabel);
			ProxyBox.Controls.Add(ProxyPortLabel);
			ProxyBox.Controls.Add(ProxyURLLabel);
			ProxyBox.Location = new Point(261, 180);
			ProxyBox.Name = "ProxyBox";
			ProxyBox.Size = new Size(358, 229);
			ProxyBox.TabIndex = 13;
			ProxyBox.TabStop = false;
			ProxyBox.Text = "Proxy Settings";
			//
			// DownloadStatus
			//
			DownloadStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			DownloadStatus.AutoSize = true;
			DownloadStatus.Location = new Point(2, 206);
			DownloadStatus.Name = "DownloadStatus";
			DownloadStatus.RightToLeft = RightToLeft.No;
			DownloadStatus.Size = new Size(85, 13);
			DownloadStatus.TabIndex = 23;
			DownloadStatus.Text = "DownloadStatus";
			DownloadStatus.Visible = false;
			//
			// ProxyDomain
			//
			ProxyDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ProxyDomain.DataBindings.Add(new Binding("Text", Settings.Default, "ProxyDomain", true, DataSourceUpdateMode.OnPropertyChanged));
			ProxyDomain.Location = new Point(115, 122);
			ProxyDomain.Name = "ProxyDomain";
			ProxyDomain.Size = new Size(216, 20);
			ProxyDomain.TabIndex = 10;
			ProxyDomain.Text = Settings.Default.ProxyDomain;
			//
			// ProxyDomainLabel
			//
			ProxyDomainLabel.AutoSize = true;
			ProxyDomainLabel.Location = new Point(11, 122);
			ProxyDomainLabel.Name = "ProxyDomainLabel";
			ProxyDomainLabel.Size = new Size(72, 13);
			ProxyDomainLabel.TabIndex = 9;
			ProxyDomainLabel.Text = "Proxy Domain";
			//
			// ProxyPass
			//
			ProxyPass.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ProxyPass.DataBindings.Add(new Binding("Text", Settings.Default, "ProxyPass", true, DataSourceUpdateMode.OnPropertyChanged));
			ProxyPass.Location = new Point(115, 96);
			ProxyPass.Name = "ProxyPass";
			ProxyPass.Size = new Size(216, 20);
			ProxyPass.TabIndex = 8;
			ProxyPass.Text = Settings.Default.ProxyPass;
			//
			// ProxyUser
			//
			ProxyUser.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ProxyUser.DataBindings.Add(new Binding("Text", Settings.Default, "ProxyUser", true, DataSourceUpdateMode.OnPropertyChanged));
			ProxyUser.Location = new Point(115, 70);
			ProxyUser.Name = "ProxyUser";
			ProxyUser.Size = new Size(216, 20);
			ProxyUser.TabIndex = 7;
			ProxyUser.Text = Settings.Default.ProxyUser;
			//
			// ProxyPort
			//
			ProxyPort.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ProxyPort.DataBindings.Add(new Binding("Text", Settings.Default, "ProxyPort", true, DataSourceUpdateMode.OnPropertyChanged));
			ProxyPort.Location = new Point(115, 44);
			ProxyPort.Name = "ProxyPort";
			ProxyPort.Size = new Size(216, 20);
			ProxyPort.TabIndex = 6;
			ProxyPort.Text = Settings.Default.ProxyPort;
			//
			// ProxyURL
			//
			ProxyURL.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ProxyURL.DataBindings.Add(new Binding("Text", Settings.Default, "ProxyURL", true, DataSourceUpdateMode.OnPropertyChanged));
			ProxyURL.Location = new Point(115, 18);
			ProxyURL.Name = "ProxyURL";
			ProxyURL.Size = new Size(216, 20);
			ProxyURL.TabIndex = 5;
			ProxyURL.Text = Settings.Default.ProxyURL;
			//
			// ProxyPassLabel
			//
			ProxyPassLabel.AutoSize = true;
			ProxyPassLabel.Location = new Point(11, 96);
			ProxyPassLabel.Name = "ProxyPassLabel";
			ProxyPassLabel.Size = new Size(82, 13);
			ProxyPassLabel.TabIndex = 4;
			ProxyPassLabel.Text = "Proxy Password";
			//
			// ProxyUserLabel
			//
			ProxyUserLabel.AutoSize = true;
			ProxyUserLabel.Location = new Point(11, 73);
			ProxyUserLabel.Name = "ProxyUserLabel";
			ProxyUserLabel.Size = new Size(84, 13);
			ProxyUserLabel.TabIndex = 3;
			ProxyUserLabel.Text = "Proxy Username";
			//
			// ProxyPortLabel
			//
			ProxyPortLabel.AutoSize = true;
			ProxyPortLabel.Location = new Point(11, 47);
			ProxyPortLabel.Name = "ProxyPortLabel";
			ProxyPortLabel.Size = new Size(55, 13);
			ProxyPortLabel.TabIndex = 2;
			ProxyPortLabel.Text = "Proxy Port";
			//
			// ProxyURLLabel
			//
			ProxyURLLabel.AutoSize = true;
			ProxyURLLabel.Location = new Point(11, 21);
			ProxyURLLabel.Name = "ProxyURLLabel";
			ProxyURLLabel.Size = new Size(58, 13);
			ProxyURLLabel.TabIndex = 1;
			ProxyURLLabel.Text = "Proxy URL";
			//
			// FileString
			//
			FileString.Location = new Point(17, 14);
			FileString.Name = "FileString";
			FileString.Size = new Size(136, 20);
			FileString.TabIndex = 16;
			//
			// Add
			//
			Add.Location = new Point(159, 15);
			Add.Name = "Add";
			Add.Size = new Size(75, 23);
			Add.TabIndex = 17;
			Add.Text = "Add";
			Add.UseVisualStyleBackColor = true;
			Add.Click += Add_Click;
			//
			// Logo
			//
			Logo.Image = Properties.Resources.caltarex_logo;
			Logo.Location = new Point(11, -4);
			Logo.Name = "Logo";
			Logo.Size = new Size(257, 70);
			Logo.TabIndex = 19;
			Logo.TabStop = false;
			//
			// Edit
			//
			Edit.Location = new Point(159, 48);
			Edit.Name = "Edit";
			Edit.Size = new Size(75, 23);
			Edit.TabIndex = 20;
			Edit.Text = "Edit";
			Edit.UseVisualStyleBackColor = true;
			Edit.Click += Edit_Click;
			//
			// Remove
			//
			Remove.Location = new Point(160, 77);
			Remove.Name = "Remove";
			Remove.Size = new Size(75, 23);
			Remove.TabIndex = 21;
			Remove.Text = "Remove";
			Remove.UseVisualStyleBackColor = true;
			Remove.Click += Remove_Click;
			//
			// TestCommsStatus
			//
			TestCommsStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			TestCommsStatus.AutoSize = true;
			TestCommsStatus.Location = new Point(5, 548);
			TestCommsStatus.Name = "TestCommsStatus";
			TestCommsStatus.RightToLeft = RightToLeft.No;
			TestCommsStatus.Size = new Size(71, 13);
			TestCommsStatus.TabIndex = 22;
			TestCommsStatus.Text = "CommsStatus";
			TestCommsStatus.Visible = false;
			//
			// FileSettings
			//
			FileSettings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			FileSettings.BackColor = SystemColors.Control;
			FileSettings.Controls.Add(DoNotZip);
			FileSettings.Controls.Add(AppSettings);
			FileSettings.Controls.Add(Archive);
			FileSettings.Controls.Add(IndividualFiles);
			FileSettings.Controls.Add(FilesToInclude);
			FileSettings.Controls.Add(Remove);
			FileSettings.Controls.Add(Edit);
			FileSettings.Controls.Add(Add);
			FileSettings.Controls.Add(FileString);
			FileSettings.Location = new Point(3, 3);
			FileSettings.Name = "FileSettings";
			FileSettings.Size = new Size(240, 229);
			FileSettings.TabIndex = 24;
			FileSettings.TabStop = false;
			//
			// DoNotZip
			//
			DoNotZip.AutoSize = true;
			DoNotZip.Checked = Settings.Default.DoNotZip;
			DoNotZip.DataBindings.Add(new Binding("Checked", Settings.Default, "DoNotZip", true, DataSourceUpdateMode.OnPropertyChanged));
			DoNotZip.Location = new Point(17, 118);
			DoNotZip.Name = "DoNotZip";
			DoNotZip.Size = new Size(145, 17);
			DoNotZip.TabIndex = 39;
			DoNotZip.Text = "Do not zip files for upload";
			DoNotZip.UseVisualStyleBackColor = true;
			//
			// AppSettings
			//
			AppSettings.AutoSize = true;
			AppSettings.Checked = Settings.Default.AppSettings;
			AppSettings.Location = new Point(16, 187);
			AppSettings.Name = "AppSettings";
			AppSettings.Size = new Size(137, 17);
			AppSettings.TabIndex = 38;
			AppSettings.Text = "Use App Level Settings";
			AppSettings.UseVisualStyleBackColor = true;
			//
			// Archive
			//
			Archive.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			Archive.AutoSize = true;
			Archive.Checked = Settings.Default.Archive;
			Archive.DataBindings.Add(new Binding("Checked", Settings.Default, "Archive", true, DataSourceUpdateMode.OnPropertyChanged));
			Archive.Location = new Point(17, 164);
			Archive.Name = "Archive";
			Archive.Size = new Size(135, 17);
			Archive.TabIndex = 37;
			Archive.Text = "Archive Uploaded Files";
			Archive.UseVisualStyleBackColor = true;
			//
			// IndividualFiles
			//
			IndividualFiles.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			IndividualFiles.AutoSize = true;
			IndividualFiles.Checked = Settings.Default.IndividualFiles;
			IndividualFiles.DataBindings.Add(new Binding("Checked", Settings.Default, "IndividualFiles", true, DataSourceUpdateMode.OnPropertyChanged));
			IndividualFiles.Location = new Point(17, 141);
			IndividualFiles.Name = "IndividualFiles";
			IndividualFiles.Size = new Size(132, 17);
			IndividualFiles.TabIndex = 36;
			IndividualFiles.Text = "Upload Individual Files";
			IndividualFiles.UseVisualStyleBackColor = true;
			//
			// FilesToInclude
			//
			FilesToInclude.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			FilesToInclude.FormattingEnabled = true;
			FilesToInclude.Location = new Point(16, 40);
			FilesToInclude.Name = "FilesToInclude";
			FilesToInclude.Size = new Size(133, 69);
			FilesToInclude.TabIndex = 22;
			//
			// Version
			//
			Version.AutoSize = true;
			Version.Location = new Point(314, 9);
			Version.Name = "Version";
			Version.Size = new Size(31, 13);
			Version.TabIndex = 27;
			Version.Text = "1.0.0";
			//
			// VersionLabel
			//
			VersionLabel.AutoSize = true;
			VersionLabel.Location = new Point(271, 9);
			VersionLabel.Name = "VersionLabel";
			VersionLabel.Size = new Size(48, 13);
			VersionLabel.TabIndex = 26;
			VersionLabel.Text = "Version :";
			//
			// label1
			//
			label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label1.AutoSize = true;
			label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
			label1.ForeColor = SystemColors.ControlDark;
			label1.Location = new Point(327, 81);
			label1.Name = "label1";
			label1.Size = new Size(115, 13);
			label1.TabIndex = 28;
			label1.Text = "Obtained from Caltarex";
			//
			// LoadingBar
			//
			LoadingBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			LoadingBar.ForeColor = SystemColors.GradientActiveCaption;
			LoadingBar.Location = new Point(9, 629);
			LoadingBar.Name = "LoadingBar";
			LoadingBar.Size = new Size(250, 23);
			LoadingBar.Style = ProgressBarStyle.Marquee;
			LoadingBar.TabIndex = 29;
			LoadingBar.Visible = false;
			//
			// UploadWorkerThread
			//
			UploadWorkerThread.WorkerReportsProgress = true;
			UploadWorkerThread.DoWork += UploadWorkerThread_DoSync;
			UploadWorkerThread.RunWorkerCompleted += UploadWorkerThread_RunWorkerCompleted;
			UploadWorkerThread.ProgressChanged += UploadWorkerThread_ProgressChanged;
			//
			// TestSyncWorker
			//
			TestSyncWorker.DoWork += TestSyncWorker_DoWork;
			TestSyncWorker.RunWorkerCompleted += TestSyncWorker_RunWorkerCompleted;
			//
			// ProgressStatus
			//
			ProgressStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			ProgressStatus.AutoSize = true;
			ProgressStatus.Location = new Point(265, 633);
			ProgressStatus.Name = "ProgressStatus";
			ProgressStatus.Size = new Size(0, 13);
			ProgressStatus.TabIndex = 30;
			//
			// ControlPanel
			//
			ControlPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ControlPanel.Controls.Add(regionCB);
			ControlPanel.Controls.Add(LogFolder);
			ControlPanel.Controls.Add(BrwseLogs);
			ControlPanel.Controls.Add(LogStatus);
			ControlPanel.Controls.Add(LogLbl);
			ControlPanel.Controls.Add(UploadLogs);
			ControlPanel.Controls.Add(UpDownTab);
			ControlPanel.Controls.Add(SiteUrl);
			ControlPanel.Controls.Add(MultipleConfigText);
			ControlPanel.Controls.Add(Configuration);
			ControlPanel.Controls.Add(MultipleConfigs);
			ControlPanel.Controls.Add(Help);
			ControlPanel.Controls.Add(label1);
			ControlPanel.Controls.Add(Version);
			ControlPanel.Controls.Add(Save);
			ControlPanel.Controls.Add(VersionLabel);
			ControlPanel.Controls.Add(TestCommsStatus);
			ControlPanel.Controls.Add(Logo);
			ControlPanel.Controls.Add(EnableProxy);
			ControlPanel.Controls.Add(ProxyBox);
			ControlPanel.Controls.Add(UploadLabel);
			ControlPanel.Controls.Add(TestLabel);
			ControlPanel.Controls.Add(TestComms);
			ControlPanel.Controls.Add(Upload);
			ControlPanel.Controls.Add(Cancel);
			ControlPanel.Controls.Add(Browse);
			ControlPanel.Controls.Add(Folder);
			ControlPanel.Controls.Add(FolderLabel);
			ControlPanel.Controls.Add(Token);
			ControlPanel.Controls.Add(APITokenLabel);
			ControlPanel.Controls.Add(menuStrip1);
			ControlPanel.Location = new Point(4, 0);
			ControlPanel.Name = "ControlPanel";
			ControlPanel.Size = new Size(620, 623);
			ControlPanel.TabIndex = 31;
			//
			// regionCB
			//
			regionCB.DataBindings.Add(new Binding("Text", Settings.Default, "Region", true, DataSourceUpdateMode.OnPropertyChanged));
			regionCB.Items.AddRange(new object[] { "EU", "AU", "US", "CA" });
			regionCB.Location = new Point(485, 46);
			regionCB.Name = "regionCB";
			regionCB.Size = new Size(47, 21);
			regionCB.TabIndex = 45;
			regionCB.Text = Settings.Default.Region;
			regionCB.SelectedIndexChanged += regionCB_SelectedIndexChanged;
			//
			// LogFolder
			//
			LogFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			LogFolder.DataBindings.Add(new Binding("Text", Settings.Default, "LogFolder", true, DataSourceUpdateMode.OnPropertyChanged));
			LogFolder.Location = new Point(312, 598);
			LogFolder.Name = "LogFolder";
			LogFolder.Size = new Size(196, 20);
			LogFolder.TabIndex = 44;
			LogFolder.Text = Settings.Default.LogFolder;
			//
			// BrwseLogs
			//
			BrwseLogs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			BrwseLogs.Location = new Point(519, 595);
			BrwseLogs.Name = "BrwseLogs";
			BrwseLogs.Size = new Size(94, 23);
			BrwseLogs.TabIndex = 43;
			BrwseLogs.Text = "Log Location";
			BrwseLogs.UseVisualStyleBackColor = true;
			BrwseLogs.Click += BrwseLogs_Click;
			//
			// LogStatus
			//
			LogStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			LogStatus.AutoSize = true;
			LogStatus.Location = new Point(315, 548);
			LogStatus.Name = "LogStatus";
			LogStatus.RightToLeft = RightToLeft.No;
			LogStatus.Size = new Size(55, 13);
			LogStatus.TabIndex = 42;
			LogStatus.Text = "LogStatus";
			LogStatus.Visible = false;
			//
			// LogLbl
			//
			LogLbl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			LogLbl.AutoSize = true;
			LogLbl.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
			LogLbl.ForeColor = SystemColors.ControlDark;
			LogLbl.Location = new Point(409, 569);
			LogLbl.Name = "LogLbl";
			LogLbl.Size = new Size(125, 13);
			LogLbl.TabIndex = 41;
			LogLbl.Text = "Upload Logs To Caltarex";
			//
			// UploadLogs
			//
			UploadLogs.Location = new Point(318, 564);
			UploadLogs.Name = "UploadLogs";
			UploadLogs.Size = new Size(75, 23);
			UploadLogs.TabIndex = 40;
			UploadLogs.Text = "Upload Logs";
			UploadLogs.UseVisualStyleBackColor = true;
			UploadLogs.Click += UploadLogs_Click;
			//
			// UpDownTab
			//
			UpDownTab.Controls.Add(tabPage1);
			UpDownTab.Controls.Add(tabPage2);
			UpDownTab.Location = new Point(8, 151);
			UpDownTab.Multiline = true;
			UpDownTab.Name = "UpDownTab";
			UpDownTab.SelectedIndex = 0;
			UpDownTab.Size = new Size(252, 258);
			UpDownTab.TabIndex = 38;
			//
			// tabPage1
			//
			tabPage1.BackColor = Color.Transparent;
			tabPage1.Controls.Add(FileSettings);
			tabPage1.Location = new Point(4, 22);
			tabPage1.Name = "tabPage1";
			tabPage1.Padding = new Padding(3);
			tabPage1.Size = new Size(244, 232);
			tabPage1.TabIndex = 0;
			tabPage1.Text = "Upload";
			tabPage1.UseVisualStyleBackColor = true;
			//
			// tabPage2
			//
			tabPage2.BackColor = SystemColors.Control;
			tabPage2.Controls.Add(groupBox1);
			tabPage2.Location = new Point(4, 22);
			tabPage2.Name = "tabPage2";
			tabPage2.Padding = new Padding(3);
			tabPage2.Size = new Size(244, 232);
			tabPage2.TabIndex = 1;
			tabPage2.Text = "Download";
			//
			// groupBox1
			//
			groupBox1.Controls.Add(Download);
			groupBox1.Controls.Add(Unzip);
			groupBox1.Controls.Add(MultipleDownloadFolders);
			groupBox1.Controls.Add(MultipleDownloadPanel);
			groupBox1.Controls.Add(DownloadFolderButton);
			groupBox1.Controls.Add(DownloadFolder);
			groupBox1.Location = new Point(3, 3);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new Size(240, 229);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			//
			// Download
			//
			Download.Location = new Point(129, 202);
			Download.Name = "Download";
			Download.Size = new Size(75, 23);
			Download.TabIndex = 31;
			Download.Text = "Download";
			Download.UseVisualStyleBackColor = true;
			Download.Click += Download_Click;
			//
			// Unzip
			//
			Unzip.AutoSize = true;
			Unzip.Checked = Settings.Default.Unzip;
			Unzip.DataBindings.Add(new Binding("Checked", Settings.Default, "Unzip", true, DataSourceUpdateMode.OnPropertyChanged));
			Unzip.Location = new Point(7, 206);
			Unzip.Name = "Unzip";
			Unzip.Size = new Size(104, 17);
			Unzip.TabIndex = 30;
			Unzip.Text = "Unzip Download";
			Unzip.UseVisualStyleBackColor = true;
			//
			// MultipleDownloadFolders
			//
			MultipleDownloadFolders.AutoSize = true;
			MultipleDownloadFolders.Checked = Settings.Default.MultipleDownloadFolders;
			MultipleDownloadFolders.DataBindings.Add(new Binding("Checked", Settings.Default, "MultipleDownloadFolders", true, DataSourceUpdateMode.OnPropertyChanged));
			MultipleDownloadFolders.Location = new Point(9, 56);
			MultipleDownloadFolders.Name = "MultipleDownloadFolders";
			MultipleDownloadFolders.Size = new Size(198, 17);
			MultipleDownloadFolders.TabIndex = 29;
			MultipleDownloadFolders.Text = "Enable Multiple Download Locations";
			MultipleDownloadFolders.UseVisualStyleBackColor = true;
			MultipleDownloadFolders.CheckedChanged += EnableMultipleDownloads_CheckedChanged;
			//
			// MultipleDownloadPanel
			//
			MultipleDownloadPanel.Controls.Add(DeletemaskToFolder);
			MultipleDownloadPanel.Controls.Add(EditMaksToFolder);
			MultipleDownloadPanel.Controls.Add(DownloadFileMask);
			MultipleDownloadPanel.Controls.Add(AddDownloadFolderMap);
			MultipleDownloadPanel.Controls.Add(MaskToFolder);
			MultipleDownloadPanel.Enabled = false;
			MultipleDownloadPanel.Location = new Point(6, 74);
			MultipleDownloadPanel.Name = "MultipleDownloadPanel";
			MultipleDownloadPanel.Size = new Size(216, 126);
			MultipleDownloadPanel.TabIndex = 28;
			//
			// DeletemaskToFolder
			//
			DeletemaskToFolder.Location = new Point(31, 97);
			DeletemaskToFolder.Name = "DeletemaskToFolder";
			DeletemaskToFolder.Size = new Size(75, 23);
			DeletemaskToFolder.TabIndex = 29;
			DeletemaskToFolder.Text = "Remove";
			DeletemaskToFolder.UseVisualStyleBackColor = true;
			DeletemaskToFolder.Click += DeletemaskToFolder_Click;
			//
			// EditMaksToFolder
			//
			EditMaksToFolder.Location = new Point(123, 97);
			EditMaksToFolder.Name = "EditMaksToFolder";
			EditMaksToFolder.Size = new Size(75, 23);
			EditMaksToFolder.TabIndex = 28;
			EditMaksToFolder.Text = "Edit";
			EditMaksToFolder.UseVisualStyleBackColor = true;
			EditMaksToFolder.Click += EditMaksToFolder_Click;
			//
			// DownloadFileMask
			//
			DownloadFileMask.Location = new Point(13, 7);
			DownloadFileMask.Name = "DownloadFileMask";
			DownloadFileMask.Size = new Size(120, 20);
			DownloadFileMask.TabIndex = 27;
			//
			// AddDownloadFolderMap
			//
			AddDownloadFolderMap.Location = new Point(139, 7);
			AddDownloadFolderMap.Name = "AddDownloadFolderMap";
			AddDownloadFolderMap.Size = new Size(75, 23);
			AddDownloadFolderMap.TabIndex = 25;
			AddDownloadFolderMap.Text = "Add Mask";
			AddDownloadFolderMap.UseVisualStyleBackColor = true;
			AddDownloadFolderMap.Click += AddDownloadFolderMap_Click;
			//
			// MaskToFolder
			//
			MaskToFolder.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			MaskToFolder.FormattingEnabled = true;
			MaskToFolder.Location = new Point(13, 35);
			MaskToFolder.Name = "MaskToFolder";
			MaskToFolder.Size = new Size(200, 56);
			MaskToFolder.TabIndex = 26;
			//
			// DownloadFolderButton
			//
			DownloadFolderButton.Location = new Point(144, 16);
			DownloadFolderButton.Name = "DownloadFolderButton";
			DownloadFolderButton.Size = new Size(75, 23);
			DownloadFolderButton.TabIndex = 24;
			DownloadFolderButton.Text = "Browse";
			DownloadFolderButton.UseVisualStyleBackColor = true;
			DownloadFolderButton.Click += DownloadFolderButton_Click;
			//
			// DownloadFolder
			//
			DownloadFolder.DataBindings.Add(new Binding("Text", Settings.Default, "DownloadFolder", true, DataSourceUpdateMode.OnPropertyChanged));
			DownloadFolder.Location = new Point(18, 19);
			DownloadFolder.Name = "DownloadFolder";
			DownloadFolder.Size = new Size(120, 20);
			DownloadFolder.TabIndex = 23;
			DownloadFolder.Text = Settings.Default.DownloadFolder;
			//
			// SiteUrl
			//
			SiteUrl.AutoSize = true;
			SiteUrl.Location = new Point(271, 49);
			SiteUrl.Name = "SiteUrl";
			SiteUrl.Size = new Size(208, 13);
			SiteUrl.TabIndex = 37;
			SiteUrl.Text = Settings.Default.RestURL;
			//
			// MultipleConfigText
			//
			MultipleConfigText.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			MultipleConfigText.AutoSize = true;
			MultipleConfigText.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic, GraphicsUnit.Point, 0);
			MultipleConfigText.ForeColor = SystemColors.ControlDark;
			MultipleConfigText.Location = new Point(148, 423);
			MultipleConfigText.Name = "MultipleConfigText";
			MultipleConfigText.Size = new Size(245, 13);
			MultipleConfigText.TabIndex = 36;
			MultipleConfigText.Text = "Necessary when you have more than one network";
			//
			// Configuration
			//
			Configuration.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			Configuration.Controls.Add(ConfigPath);
			Configuration.Controls.Add(SaveAs);
			Configuration.Controls.Add(BrowseFile);
			Configuration.Location = new Point(5, 446);
			Configuration.Name = "Configuration";
			Configuration.Size = new Size(615, 96);
			Configuration.TabIndex = 34;
			Configuration.TabStop = false;
			Configuration.Text = "Configuration";
			Configuration.Resize += Configuration_Resize;
			//
			// ConfigPath
			//
			ConfigPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			ConfigPath.AutoSize = true;
			ConfigPath.Location = new Point(6, 28);
			ConfigPath.Name = "ConfigPath";
			ConfigPath.Size = new Size(84, 13);
			ConfigPath.TabIndex = 30;
			ConfigPath.Text = "c:/bleh/bleh.xml";
			//
			// SaveAs
			//
			SaveAs.Location = new Point(87, 55);
			SaveAs.Name = "SaveAs";
			SaveAs.Size = new Size(75, 23);
			SaveAs.TabIndex = 34;
			SaveAs.Text = "Save As...";
			SaveAs.UseVisualStyleBackColor = true;
			SaveAs.Click += SaveAs_Click;
			//
			// BrowseFile
			//
			BrowseFile.Location = new Point(6, 55);
			BrowseFile.Name = "BrowseFile";
			BrowseFile.Size = new Size(75, 23);
			BrowseFile.TabIndex = 33;
			BrowseFile.Text = "Open...";
			BrowseFile.UseVisualStyleBackColor = true;
			BrowseFile.Click += BrowseFile_Click;
			//
			// MultipleConfigs
			//
			MultipleConfigs.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			MultipleConfigs.AutoSize = true;
			MultipleConfigs.Checked = Settings.Default.MultipleConfigs;
			MultipleConfigs.DataBindings.Add(new Binding("Checked", Settings.Default, "MultipleConfigs", true, DataSourceUpdateMode.OnPropertyChanged));
			MultipleConfigs.Location = new Point(10, 423);
			MultipleConfigs.Name = "MultipleConfigs";
			MultipleConfigs.Size = new Size(132, 17);
			MultipleConfigs.TabIndex = 35;
			MultipleConfigs.Text = "Multiple Configurations";
			MultipleConfigs.UseVisualStyleBackColor = true;
			//
			// Help
			//
			Help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			Help.Location = new Point(538, 64);
			Help.Name = "Help";
			Help.Size = new Size(75, 23);
			Help.TabIndex = 29;
			Help.Text = "Help";
			Help.UseVisualStyleBackColor = true;
			Help.Click += Help_Click;
			//
			// EnableProxy
			//
			EnableProxy.AutoSize = true;
			EnableProxy.Checked = Settings.Default.EnableProxy;
			EnableProxy.DataBindings.Add(new Binding("Checked", Settings.Default, "EnableProxy", true, DataSourceUpdateMode.OnPropertyChanged));
			EnableProxy.Location = new Point(266, 151);
			EnableProxy.Name = "EnableProxy";
			EnableProxy.Size = new Size(88, 17);
			EnableProxy.TabIndex = 0;
			EnableProxy.Text = "Enable Proxy";
			EnableProxy.UseVisualStyleBackColor = true;
			//
			// Folder
			//
			Folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			Folder.DataBindings.Add(new Binding("Text", Settings.Default, "Folder", true, DataSourceUpdateMode.OnPropertyChanged));
			Folder.Location = new Point(76, 109);
			Folder.Name = "Folder";
			Folder.Size = new Size(456, 20);
			Folder.TabIndex = 3;
			Folder.Text = Settings.Default.Folder;
			//
			// Token
			//
			Token.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			Token.DataBindings.Add(new Binding("Text", Settings.Default, "Token", true, DataSourceUpdateMode.OnPropertyChanged));
			Token.Location = new Point(76, 78);
			Token.Name = "Token";
			Token.Size = new Size(245, 20);
			Token.TabIndex = 1;
			Token.Text = Settings.Default.Token;
			//
			// menuStrip1
			//
			menuStrip1.Location = new Point(0, 0);
			menuStrip1.Name = "menuStrip1";
			menuStrip1.Size = new Size(620, 24);
			menuStrip1.TabIndex = 39;
			menuStrip1.Text = "menuStrip1";
			//
			// OpenConfigFile
			//
			OpenConfigFile.DefaultExt = "tuc";
			OpenConfigFile.FileName = "default.tuc";
			OpenConfigFile.Filter = "CaltaTix Config|*.tuc";
			//
			// SaveConfigFile
			//
			SaveConfigFile.DefaultExt = "tuc";
			SaveConfigFile.Filter = "CaltaTix Config|*.tuc";
			//
			// checkBoxBindingSource
			//
			checkBoxBindingSource.DataSource = typeof(CheckBox);
			//
			// DownloadWorkerThread
			//
			DownloadWorkerThread.WorkerReportsProgress = true;
			DownloadWorkerThread.DoWork += DownloadWorkerThread_DoWork;
			DownloadWorkerThread.RunWorkerCompleted += DownloadWorkerThread_RunWorkerCompleted;
			DownloadWorkerThread.ProgressChanged += DownloadWorkerThread_ProgressChanged;
			//
			// UploadLogsThread
			//
			UploadLogsThread.WorkerReportsProgress = true;
			UploadLogsThread.DoWork += UploadLogsThread_DoWork;
			UploadLogsThread.RunWorkerCompleted += UploadLogsThread_RunWorkerCompleted;
			UploadLogsThread.ProgressChanged += UploadLogsThread_ProgressChanged;
			//
			// Main
			//
			AcceptButton = Save;
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = Cancel;
			ClientSize = new Size(629, 660);
			Controls.Add(ControlPanel);
			Controls.Add(ProgressStatus);
			Controls.Add(LoadingBar);
			Icon = (Icon)resources.GetObject("$this.Icon");
			MainMenuStrip = menuStrip1;
			MinimumSize = new Size(637, 596);
			Name = "Main";
			Text = "Caltarex Transfer";
			ProxyBox.ResumeLayout(false);
			ProxyBox.PerformLayout();
			((ISupportInitialize)Logo).EndInit();
			FileSettings.ResumeLayout(false);
			FileSettings.PerformLayout();
			ControlPanel.ResumeLayout(false);
			ControlPanel.PerformLayout();
			UpDownTab.ResumeLayout(false);
			tabPage1.ResumeLayout(false);
			tabPage2.ResumeLayout(false);
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			MultipleDownloadPanel.ResumeLayout(false);
			MultipleDownloadPanel.PerformLayout();
			Configuration.ResumeLayout(false);
			Configuration.PerformLayout();
			((ISupportInitialize)checkBoxBindingSource).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Each appSettings key is matched to a control with the same Name anywhere in the form
		/// tree, and the first match is used. Keys with no matching control are skipped, except
		/// LogFolder, which only switches the log path. A check box or text box value also goes
		/// into its setting, since a binding fills its control from the setting when shown.
		/// </summary>
		private void LoadFromAppSettings(Configuration configuration, Hierarchy h)
		{
			foreach (var key in configuration.AppSettings.Settings.AllKeys)
			{

				// Find with searchAllChildren true looks through nested containers too, so the
				// appSettings keys must equal both a control Name and a setting name.
				Control[] controlArray = Controls.Find(key, true);
				if (controlArray != null && controlArray.Length > 0)
				{
					Control control = controlArray[0];
					if (control as CheckBox != null)
					{
						Settings.Default[key] = ((CheckBox)control).Checked = Boolean.Parse(configuration.AppSettings.Settings[key].Value);
					}
					else if (control as TextBoxBase != null)
					{
						// TextBoxBase covers both TextBox and MaskedTextBox. The ComboBox regionCB
						// matches none of these branches, so a "Region" key only sets nothing
						// here.
						Settings.Default[key] = control.Text = configuration.AppSettings.Settings[key].Value;
					}
					else if (control as ListBox != null)
					{
						// Items are appended without clearing the list box, which is safe here
						// because the constructor calls this method before anything else fills it.
						if (key.Equals("MaskToFolder"))
						{
							var maskToFolderList = JsonConvert.DeserializeObject<Dictionary<string, string>>(configuration.AppSettings.Settings[key].Value);
							if (maskToFolderList != null)
							{
								maskToFolder = maskToFolderList;
								foreach (var item in maskToFolder)
									MaskToFolder.Items.Add(item.Key + "->" + item.Value);
							}
						}
						if (key.Equals("FilesToInclude"))
						{
							// This reads the JSON array that SaveAppConfigSettings writes for
							// FilesToInclude. Settings.Default takes the collection only when
							// Save_Click copies DataSource back.
							var filesToInclude = JsonConvert.DeserializeObject<StringCollection>(configuration.AppSettings.Settings[key].Value);
							if (filesToInclude != null)
							{
								FilesToInclude.DataSource = filesToInclude;
							}
						}
					}
					// LogFolder is also a text box, so its value has already reached the setting
					// and the control before the log path switches.
					if (key.Equals("LogFolder"))
						Program.SwitchLogPath(h, configuration.AppSettings.Settings[key].Value);

				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components?.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region stuff we add

		static readonly ILog log = LogManager.GetLogger(typeof(Main));

		/// <summary>
		/// The getter reads the full path from the settings Context and shortens it with a path
		/// ellipsis to the group's width minus 20 pixels. The setter stores the full path and
		/// raises PropertyChanged so the label is refreshed.
		/// </summary>
		public string ConfigFile
		{
			get
			{
				// A missing "filename" entry gives null here, and string.Copy in CompactString
				// throws on null.
				var configFile =
					(string)Settings.Default.Context["filename"];

				return CompactString(configFile, Configuration.Width - 20, ConfigPath.Font, TextFormatFlags.PathEllipsis);
			}
			set
			{
				Settings.Default.Context["filename"] = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigFile)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region button handlers

		/// <summary>
		/// Setting Text updates Settings.Default.Folder through the binding. The same FolderPath
		/// dialog is shared with the log and download folder buttons.
		/// </summary>
		private void Browse_Click(object sender, EventArgs e)
		{
			if (FolderPath.ShowDialog() == DialogResult.OK)
			{
				Folder.Text = FolderPath.SelectedPath;
			}
		}

		private void BrwseLogs_Click(object sender, EventArgs e)
		{
			if (FolderPath.ShowDialog() == DialogResult.OK)
			{
				LogFolder.Text = FolderPath.SelectedPath;
			}
		}

		/// <summary>
		/// Exits without saving; bound edits are kept only in memory.
		/// </summary>
		private void Cancel_Click(object sender, EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// The map, the list and the region-adjusted URL must go into Settings.Default before Save
		/// runs and before SaveAppConfigSettings, which copies PropertyValues as they are at that
		/// moment.
		/// </summary>
		private void Save_Click(object sender, EventArgs e)
		{
			if (maskToFolder != null)
				Settings.Default.MaskToFolder = FromDictionaryToJson(maskToFolder);

			if (FilesToInclude != null)
			{
				Settings.Default.FilesToInclude = (StringCollection)FilesToInclude.DataSource;
			}

			Settings.Default.RestURL = SiteUrl.Text;
			Settings.Default.DoNotZip = DoNotZip.Checked;
			Settings.Default.Save();

			SaveAppConfigSettings();
		}

		/// <summary>
		/// Copies every setting into appSettings under its own name. AppSettings comes from the
		/// unbound check box, and FilesToInclude is written as a JSON array. Every other value uses
		/// ToString, so MaskToFolder goes in as its JSON text and booleans as "True" or "False",
		/// which Boolean.Parse reads back.
		/// </summary>
		private void SaveAppConfigSettings()
		{
			var fileToLoad = new ExeConfigurationFileMap();
			fileToLoad.ExeConfigFilename = AppConfigLocation;
			var config = ConfigurationManager.OpenMappedExeConfiguration(fileToLoad, ConfigurationUserLevel.None);

			foreach (SettingsPropertyValue item in Settings.Default.PropertyValues)
			{
				var key = item.Name;
				var value = (key.Equals("AppSettings") ? AppSettings.Checked.ToString() : item.PropertyValue.ToString());
				if (key.Equals("FilesToInclude"))
				{
					value = JsonConvert.SerializeObject(item.PropertyValue);
				}
				UpdateAppSetting(config, key, value);
			}
		}

		/// <summary>
		/// Updates the key or adds it, then saves the whole file and refreshes the cached
		/// appSettings section. It runs once per setting, so one Save writes the file once for each
		/// property.
		/// </summary>
		private static void UpdateAppSetting(Configuration configuration, string key, string value)
		{
			if (configuration.AppSettings.Settings[key] != null)
				configuration.AppSettings.Settings[key].Value = value;
			else
				configuration.AppSettings.Settings.Add(key, value);

			configuration.Save();
			ConfigurationManager.RefreshSection("appSettings");
		}

		/// <summary>
		/// Empty input is ignored; duplicates are allowed. The refresh is needed because
		/// StringCollection raises no change events, so the list box does not redraw on its own.
		/// </summary>
		private void Add_Click(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(FileString.Text))
			{
				((StringCollection)FilesToInclude.DataSource).Add(FileString.Text);
				RefreshDataSource(FilesToInclude, FilesToInclude.DataSource);
				FileString.Clear();
			}
		}

		/// <summary>
		/// Moves the selected entry into the text box and removes it from the list; pressing Add
		/// then finishes the edit. With nothing selected the text box ends up empty, and the
		/// removal only matches an empty entry.
		/// </summary>
		private void Edit_Click(object sender, EventArgs e)
		{
			FileString.Text = (string)FilesToInclude.SelectedItem;
			((StringCollection)FilesToInclude.DataSource).Remove(FileString.Text);
			RefreshDataSource(FilesToInclude, FilesToInclude.DataSource);
		}

		/// <summary>
		/// BindingContext returns the CurrencyManager for that list, and Refresh makes the bound
		/// control read the list again.
		/// </summary>
		void RefreshDataSource(Control c, object datasource)
		{
			((CurrencyManager)c.BindingContext[datasource]).Refresh();
		}

		/// <summary>
		/// No ValueMember is set, so SelectedValue is the selected string itself.
		/// </summary>
		private void Remove_Click(object sender, EventArgs e)
		{
			((StringCollection)FilesToInclude.DataSource).Remove((string)FilesToInclude.SelectedValue);
			RefreshDataSource(FilesToInclude, FilesToInclude.DataSource);
		}

		/// <summary>
		/// ControlPanel is disabled so the busy worker cannot be started again. The loading bar and
		/// ProgressStatus sit outside the panel, so they stay live.
		/// </summary>
		private void TestComms_Click(object sender, EventArgs e)
		{
			TestSyncWorker.RunWorkerAsync();
			LoadingBar.Visible = true;
			ControlPanel.Enabled = false;
			TestCommsStatus.Visible = false;
		}

		private void Upload_Click(object sender, EventArgs e)
		{
			UploadWorkerThread.RunWorkerAsync();
			LoadingBar.Visible = true;
			ControlPanel.Enabled = false;
			TestCommsStatus.Visible = false;
		}

		/// <summary>
		/// Upload errors are shown in TestCommsStatus in red; a successful upload leaves that label
		/// hidden.
		/// </summary>
		private void UploadWorkerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			LoadingBar.Visible = false;
			ProgressStatus.Text = "Finished";
			ControlPanel.Enabled = true;
			if (!string.IsNullOrEmpty(Sync.SyncResult))
			{
				TestCommsStatus.Text = Sync.SyncResult;
				TestCommsStatus.ForeColor = Color.Red;
				TestCommsStatus.Visible = true;
			}
		}

		/// <summary>
		/// The reporter wraps this worker. The ProgressChanged handlers cast UserState to string,
		/// so only strings may be reported.
		/// </summary>
		private void UploadWorkerThread_DoSync(object sender, DoWorkEventArgs e)
		{
			Sync.SyncToCaltarex(new WorkerProgressReporter((BackgroundWorker)sender), DoNotZip.Checked);
		}

		private void TestSyncWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			Sync.TestComms();
		}

		/// <summary>
		/// An empty SyncResult means the test passed.
		/// </summary>
		private void TestSyncWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (string.IsNullOrEmpty(Sync.SyncResult))
			{
				TestCommsStatus.Text = "Pass.";
				TestCommsStatus.ForeColor = Color.Green;
			}
			else
			{
				TestCommsStatus.Text = Sync.SyncResult;
				TestCommsStatus.ForeColor = Color.Red;
			}
			TestCommsStatus.Visible = true;
			LoadingBar.Visible = false;
			ControlPanel.Enabled = true;
		}

		private void UploadWorkerThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressStatus.Text = (string)e.UserState;
		}

		private void Help_Click(object sender, EventArgs e)
		{
			new Help().ShowDialog();
		}

		private void BrowseFile_Click(object sender, EventArgs e)
		{
			if (OpenConfigFile.ShowDialog() == DialogResult.OK)
			{
				// The path must be stored before Reload so that the reload uses the newly chosen
				// file.
				ConfigFile = OpenConfigFile.FileName;
				// Reload rereads the settings for the newly chosen file, the list is rebound
				// to the freshly loaded collection, and the masks and site URL are shown anew.
				Settings.Default.Reload();
				FilesToInclude.DataSource = Settings.Default.FilesToInclude;
				MaskToFolder.Items.Clear();
				// A null result from deserializing becomes an empty map, so the later handlers
				// never see null.
				maskToFolder = JsonConvert.DeserializeObject<Dictionary<string, string>>(Settings.Default.MaskToFolder) ?? new Dictionary<string, string>();
				foreach (var item in maskToFolder)
					MaskToFolder.Items.Add(item.Key + "->" + item.Value);
				SiteUrl.Text = Settings.Default.RestURL;
			}
		}

		/// <summary>
		/// Stores the chosen path, saves the current settings to it, and rebinds the list to the
		/// settings' collection.
		/// </summary>
		private void SaveAs_Click(object sender, EventArgs e)
		{
			if (SaveConfigFile.ShowDialog() == DialogResult.OK)
			{
				ConfigFile = SaveConfigFile.FileName;
				Settings.Default.Save();
				FilesToInclude.DataSource = Settings.Default.FilesToInclude;
			}
		}

		#endregion

		/// <summary>
		/// MeasureText with ModifyString rewrites the string's characters in place to add the
		/// ellipsis, for example turning a long path into "C:\...\default.tuc". string.Copy gives a
		/// separate instance so the caller's string stays unchanged.
		/// </summary>
		private string CompactString(string text, int width, Font font, TextFormatFlags flags)
		{
			var compactString = string.Copy(text);

			TextRenderer.MeasureText(compactString, font, new
				Size(width, 0),
				flags | TextFormatFlags.ModifyString);

			return compactString;
		}

		/// <summary>
		/// A new width changes how much of the path fits, so the ellipsis text is worked out again.
		/// </summary>
		private void Configuration_Resize(object sender, EventArgs e)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigFile)));
		}

		private void DownloadFolderButton_Click(object sender, EventArgs e)
		{
			if (FolderPath.ShowDialog() == DialogResult.OK)
			{
				DownloadFolder.Text = FolderPath.SelectedPath;
			}
		}

		private void EnableMultipleDownloads_CheckedChanged(object sender, EventArgs e)
		{
			MultipleDownloadPanel.Enabled = ((CheckBox)sender).Checked;
		}

		/// <summary>
		/// Both fields must be filled in. If the mask is already mapped nothing happens, and the
		/// text boxes keep their contents.
		/// </summary>
		private void AddDownloadFolderMap_Click(object sender, EventArgs e)
		{
			var path = DownloadFolder.Text;
			var mask = DownloadFileMask.Text;
			if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(mask))
			{
				if (!maskToFolder.ContainsKey(mask))
				{
					MaskToFolder.Items.Add(mask + " -> " + path);
					DownloadFolder.Clear();
					DownloadFileMask.Clear();
					maskToFolder.Add(mask, path);
				}
			}
		}

		public static string FromDictionaryToJson(Dictionary<string, string> dictionary)
		{
			return JsonConvert.SerializeObject(dictionary,Formatting.Indented);
		}

		/// <summary>
		/// The split on "-&gt;" is capped at two parts, so any later "-&gt;" stays in the folder
		/// part. Example: "*.csv -&gt; C:\In" splits into "*.csv " and " C:\In", which trim to the
		/// mask and the folder.
		/// </summary>
		private void EditMaksToFolder_Click(object sender, EventArgs e)
		{
			var selectedValue = (string)MaskToFolder.SelectedItem;
			if (selectedValue != null)
			{
				MaskToFolder.Items.Remove(selectedValue);
				var args = selectedValue.Split(new[] { "->" }, 2, StringSplitOptions.None);
				DownloadFolder.Text = args[1].Trim();
				DownloadFileMask.Text = args[0].Trim();
				maskToFolder.Remove(args[0].Trim());
			}
		}

		private void DeletemaskToFolder_Click(object sender, EventArgs e)
		{
			var selectedValue = (string)MaskToFolder.SelectedItem;
			if (selectedValue != null)
			{
				MaskToFolder.Items.Remove(selectedValue);
				var args = selectedValue.Split(new[] { "->" }, 2, StringSplitOptions.None);
				maskToFolder.Remove(args[0].Trim());
			}
		}

		/// <summary>
		/// Yes sets Ack to true and No sets it to false. Cancel, or closing the box, returns before
		/// any download, but the completed handler still runs and shows whatever SyncResult holds.
		/// </summary>
		private void DownloadWorkerThread_DoWork(object sender, DoWorkEventArgs e)
		{
			var result = MessageBox.Show("Would you like to acknowledge your download and mark reads as exported?", "Confirmation",
				MessageBoxButtons.YesNoCancel);
			if (result == DialogResult.Yes)
			{
				Settings.Default.Ack = true;
			}
			else if (result == DialogResult.No)
			{
				Settings.Default.Ack = false;
			}
			else
				return;
			Sync.DownloadFromCaltarex(new WorkerProgressReporter((BackgroundWorker)sender));
		}

		private void DownloadWorkerThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressStatus.Text = (string)e.UserState;
		}

		/// <summary>
		/// Hides the previous download error before starting; the completed handler shows it again
		/// only if SyncResult is non-empty.
		/// </summary>
		private void Download_Click(object sender, EventArgs e)
		{
			DownloadWorkerThread.RunWorkerAsync();
			LoadingBar.Visible = true;
			ControlPanel.Enabled = false;
			DownloadStatus.Visible = false;
		}

		private void DownloadWorkerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			LoadingBar.Visible = false;
			ProgressStatus.Text = "Finished";
			ControlPanel.Enabled = true;
			if (!string.IsNullOrEmpty(Sync.SyncResult))
			{
				DownloadStatus.Text = Sync.SyncResult;
				DownloadStatus.ForeColor = Color.Red;
				DownloadStatus.Visible = true;
			}
		}

		/// <summary>
		/// Works like Upload_Click, but the error is reported in LogStatus.
		/// </summary>
		private void UploadLogs_Click(object sender, EventArgs e)
		{
			UploadLogsThread.RunWorkerAsync();
			LoadingBar.Visible = true;
			ControlPanel.Enabled = false;
			LogStatus.Visible = false;
		}

		private void UploadLogsThread_DoWork(object sender, DoWorkEventArgs e)
		{
			Sync.UploadLogs(new WorkerProgressReporter((BackgroundWorker)sender));
		}

		private void UploadLogsThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressStatus.Text = (string)e.UserState;
		}

		private void UploadLogsThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			LoadingBar.Visible = false;
			ProgressStatus.Text = "Finished";
			ControlPanel.Enabled = true;
			if (!string.IsNullOrEmpty(Sync.SyncResult))
			{
				LogStatus.Text = Sync.SyncResult;
				LogStatus.ForeColor = Color.Red;
				LogStatus.Visible = true;
			}
		}

		private void regionCB_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Any text other than these four region codes matches no case, and the label stays as
			// it is.
			string region = ((ComboBox)sender).Text;
			switch (region)
			{
				case "AU":
				case "US":
				case "CA":
					// The label takes the chosen region's host in place of any other's; the choice
					// becomes the stored RestURL only when Save copies the label text.
					string host = region.ToLower() + ".";
					SiteUrl.Text = SiteUrl.Text.Replace("www.", host).Replace("au.", host).Replace("us.", host).Replace("ca.", host);
					break;
				case "EU":
					SiteUrl.Text = SiteUrl.Text.Replace("au.", "www.").Replace("us.", "www.").Replace("ca.", "www.");
					break;
			}

		}
	}
}
