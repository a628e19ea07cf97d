/*
 * Declares the one callback through which sync code reports progress text.
 */
namespace CaltaTix
{
    public interface ProgressReporter
    {
        void ReportProgress(string progress);
    }
}
