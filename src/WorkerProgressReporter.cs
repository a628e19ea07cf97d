/*
 * Passes progress text to a BackgroundWorker as its user state with a fixed percentage of 1; the
 * worker must have WorkerReportsProgress enabled.
 */
namespace CaltaTix
{
    using System.ComponentModel;

    public class WorkerProgressReporter : ProgressReporter
    {
        readonly BackgroundWorker worker;

        public WorkerProgressReporter(BackgroundWorker worker)
        {
            this.worker = worker;
        }

        public void ReportProgress(string progress)
        {
            this.worker.ReportProgress(1, progress);
        }
    }
}
