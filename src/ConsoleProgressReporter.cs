/*
 * Writes each progress message to this class's log4net logger at Info level, and logs "Running
 * upload" as soon as an instance is created.
 */
namespace CaltaTix
{
    using System.Timers;
    using System.Windows.Forms;
    using NDesk.Options;
    using log4net;
    using log4net.Config;

    public class ConsoleProgressReporter : ProgressReporter
    {
        readonly ILog log = LogManager.GetLogger(typeof(ConsoleProgressReporter));

        public ConsoleProgressReporter()
        {
            this.ReportProgress("Running upload");
        }

        public void ReportProgress(string progress)
        {
            this.log.Info(progress);
        }
    }
}
