/*
 * A dialog with read-only text listing the command-line options; its one OK button answers both
 * Enter and Esc and closes it.
 */
namespace CaltaTix
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Tells how to use the program from the command line. OK closes it.
    /// </summary>
    public class Help : Form
    {
        private TextBox HelpText;
        private Button OK;

        public Help()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            HelpText = new TextBox();
            OK = new Button();
            SuspendLayout();
            //
            // HelpText
            //
            HelpText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            HelpText.Location = new Point(12, 12);
            HelpText.Multiline = true;
            HelpText.Name = "HelpText";
            HelpText.ReadOnly = true;
            HelpText.ScrollBars = ScrollBars.Vertical;
            HelpText.Size = new Size(460, 300);
            HelpText.TabIndex = 1;
            HelpText.Text = string.Join(Environment.NewLine, new[] {
                "Running without parameters opens this window. Save keeps the settings in the configuration file shown under Multiple Configurations.",
                "",
                "Usage: CaltaTix.exe [options] [configsfile]",
                "",
                "Pass in a configs file location for process to allow for multiple configurations.",
                "",
                "  -p, --process          Process uploads in background",
                "  -d, --download=URL     The URL to download from",
                "  -a, --ack              You will send an acknowledgement once the file is downloaded",
                "  -O, --output=FILENAME  The FILENAME to save as",
                "  -h, --help             Show this message and exit",
                "  -c, --context=VALUE    Set which context settings you would like to use",
                "  -l, --log              Send log files if download fails",
                "  -r, --retry=VALUE      Number of times to attempt download if download fails",
                "      --nz, --nozip      Do not zip file on upload"
            });
            //
            // OK
            //
            OK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OK.DialogResult = DialogResult.OK;
            OK.Location = new Point(397, 322);
            OK.Name = "OK";
            OK.Size = new Size(75, 23);
            OK.TabIndex = 0;
            OK.Text = "OK";
            OK.UseVisualStyleBackColor = true;
            //
            // Help
            //
            AcceptButton = OK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = OK;
            ClientSize = new Size(484, 357);
            Controls.Add(HelpText);
            Controls.Add(OK);
            Name = "Help";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Caltarex Transfer Help";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
